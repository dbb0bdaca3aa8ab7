/*
 * Task payload with an app's terminal id, component key and device name, the same three
 * identifying fields that AppConnection stores.
 */
using System;

namespace Plugin.App.Models.Tasks;

public class AppSubscribePayload
{
    public Guid TerminalId { get; set; }

    public string ComponentKey { get; set; }

    public string DeviceName { get; set; }
}
