using System.Collections.Generic;

namespace Plugin.App.Models.Config;

/// <summary>
/// Теги лояльности, которые показываются в электронной очереди.
/// </summary>
public class ElectronicQueueLoyaltySettings
{
    public Dictionary<string, LoyaltyTagSettings> Tags { get; set; } = new();
}
