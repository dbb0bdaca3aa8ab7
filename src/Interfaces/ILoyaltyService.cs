/*
 * Loyalty for the screens: an order's loyalty context, a client's display tag and a stream of
 * loyalty changes.
 */
using System;
using Plugin.App.Models.GuestScreen;

namespace Plugin.App.Interfaces;

public interface ILoyaltyService
{
    IObservable<LoyaltyData> LoyaltyChanged { get; }

    string ResolveLoyaltyTag(Guid clientId);

    LoyaltyData GetLoyaltyContext(Guid orderId);
}
