/*
 * Holds the loyalty switch; LoyaltyEnabled defaults to false.
 */
namespace Plugin.App.Models.Config;

public class LoyaltySettings
{
    public bool LoyaltyEnabled { get; set; }
}
