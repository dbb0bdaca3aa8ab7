/*
 * Groups the electronic-queue settings; Loyalty starts as a new, empty settings object.
 */
namespace Plugin.App.Models.Config;

public class ElectronicQueueSettings
{
    public ElectronicQueueLoyaltySettings Loyalty { get; set; } = new();
}
