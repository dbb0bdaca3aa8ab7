/*
 * Describes one guest-screen app connection; GsContextService sends context only to entries with
 * Disconnected false, using their TerminalId and ComponentKey.
 */
using System;

namespace Plugin.App.Models.Config;

/// <summary>
/// Подключение приложения гостевого экрана.
/// </summary>
public class AppConnection
{
    public Guid TerminalId { get; set; }

    public string ComponentKey { get; set; }

    public string DeviceName { get; set; }

    public bool Disconnected { get; set; }

    public DateTime LastOnline { get; set; }
}
