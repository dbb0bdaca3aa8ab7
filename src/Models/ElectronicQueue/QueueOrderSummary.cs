namespace Plugin.App.Models.ElectronicQueue;

/// <summary>
/// Заказ кухни вместе с его базовым заказом.
/// </summary>
public class QueueOrderSummary
{
    public SimplifiedKitchenOrder KitchenOrder { get; set; }

    public SimplifiedBaseOrder BaseOrder { get; set; }
}
