/*
 * Reduced form of a kitchen order item: a deleted flag, a status from the front API's kitchen
 * enum, and nullable timestamps for four processing stages, the estimated cooking start and
 * completion.
 */
using System;
using Resto.Front.Api.Data.Kitchen;

namespace Plugin.App.Models.ElectronicQueue;

public class SimplifiedKitchenOrderItem
{
    public bool Deleted { get; set; }

    public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }

    public DateTime? Processing1BeginTime { get; set; }

    public DateTime? Processing2BeginTime { get; set; }

    public DateTime? Processing3BeginTime { get; set; }

    public DateTime? Processing4BeginTime { get; set; }

    public DateTime? EstimatedCookingBeginTime { get; set; }

    public DateTime? ProcessingCompleteTime { get; set; }
}
