/*
 * Reduced form of a kitchen order: its id and an item list that starts empty.
 */
using System;
using System.Collections.Generic;

namespace Plugin.App.Models.ElectronicQueue;

public class SimplifiedKitchenOrder
{
    public Guid Id { get; set; }

    public List<SimplifiedKitchenOrderItem> Items { get; set; } = [];
}
