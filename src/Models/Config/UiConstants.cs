/*
 * Display texts and QR data for the guest screen; the strings start null, while Promotions starts
 * as an empty list.
 */
using System.Collections.Generic;

namespace Plugin.App.Models.Config;

public class UiConstants
{
    public string AnonymousGreetingText { get; set; }

    public string AnonymousQrData { get; set; }

    public string AnonymousLoyaltyText { get; set; }

    public string ClientGreetingMessage { get; set; }

    public List<string> Promotions { get; set; } = [];
}
