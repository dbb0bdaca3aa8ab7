/*
 * Lists the guest-screen app connections; a new instance starts with an empty list.
 */
using System.Collections.Generic;

namespace Plugin.App.Models.Config;

public class AppSettings
{
    public List<AppConnection> Connections { get; set; } = [];
}
