/*
 * Reduced form of a front order: the number is kept as a string, BillTime and ClientId are
 * nullable, and guest name and loyalty tag are added.
 */
using System;

namespace Plugin.App.Models.ElectronicQueue;

public class SimplifiedBaseOrder
{
    public Guid Id { get; set; }

    public string Number { get; set; }

    public string OriginName { get; set; }

    public DateTime OpenTime { get; set; }

    public DateTime? BillTime { get; set; }

    public string GuestName { get; set; }

    public Guid? ClientId { get; set; }

    public string LoyaltyTag { get; set; }
}
