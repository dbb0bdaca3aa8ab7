/*
 * Display settings for one loyalty tag: an Active flag and an integer sort position.
 */
namespace Plugin.App.Models.Config;

public class LoyaltyTagSettings
{
    public bool Active { get; set; }

    public int SortOrder { get; set; }
}
