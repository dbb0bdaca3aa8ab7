/*
 * One queue entry that pairs a kitchen order id with its order's number, source, guest and loyalty
 * tag; ClientId is nullable, so an entry may carry no client.
 */
using System;

namespace Plugin.App.Models.ElectronicQueue;

/// <summary>
/// Заказ в электронной очереди.
/// </summary>
public class QueueOrderItem
{
    public Guid Id { get; set; }

    public Guid KitchenOrderId { get; set; }

    public string Number { get; set; }

    public string OrderSource { get; set; }

    public string GuestName { get; set; }

    public Guid? ClientId { get; set; }

    public string LoyaltyTag { get; set; }

    public DateTime StatusChangedAt { get; set; }
}
