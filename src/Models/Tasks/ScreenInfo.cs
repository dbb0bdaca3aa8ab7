/*
 * Describes one display by device name, primary flag, resolution, position and location; every
 * field except Primary is a string.
 */
namespace Plugin.App.Models.Tasks;

public class ScreenInfo
{
    public string DeviceName { get; set; }

    public bool Primary { get; set; }

    public string Resolution { get; set; }

    public string Position { get; set; }

    public string Location { get; set; }
}
