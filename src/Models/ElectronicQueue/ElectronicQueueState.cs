using System.Collections.Generic;

namespace Plugin.App.Models.ElectronicQueue;

/// <summary>
/// Заказы электронной очереди: готовятся и готовы.
/// </summary>
public class ElectronicQueueState
{
    public List<QueueOrderItem> InProgress { get; set; } = [];

    public List<QueueOrderItem> Ready { get; set; } = [];
}
