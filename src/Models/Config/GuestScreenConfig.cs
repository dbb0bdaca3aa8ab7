/*
 * Root of the plug-in configuration; each of its four sections starts as a new object, so a
 * freshly constructed config has no null section.
 */
namespace Plugin.App.Models.Config;

/// <summary>
/// Конфигурация плагина гостевого экрана.
/// </summary>
public class GuestScreenConfig
{
    public ElectronicQueueSettings ElectronicQueue { get; set; } = new();

    public AppSettings AppSettings { get; set; } = new();

    public LoyaltySettings LoyaltySettings { get; set; } = new();

    public UiConstants UiConstants { get; set; } = new();
}
