/*
 * Electronic-queue state for one app, addressed by terminal id and component key, with Generation,
 * Version and StaticContextHash carried alongside the queue.
 */
using System;

namespace Plugin.App.Models.ElectronicQueue;

/// <summary>
/// Динамический контекст электронной очереди.
/// </summary>
public class ElectronicQueueDynamicContext
{
    public string Generation { get; set; }

    public int Version { get; set; }

    public ElectronicQueueState Queue { get; set; }

    public Guid TerminalId { get; set; }

    public string ComponentKey { get; set; }

    public string StaticContextHash { get; set; }
}
