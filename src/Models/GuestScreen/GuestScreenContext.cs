namespace Plugin.App.Models.GuestScreen;

/// <summary>
/// Контекст гостевого экрана.
/// </summary>
public class GuestScreenContext
{
    public LoyaltyData LoyaltyData { get; set; }
}
