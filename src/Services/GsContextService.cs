/*
 * Holds one shared guest-screen context and pushes it to guest-screen apps as gs_update_context
 * tasks. It starts with the loyalty data from GetLoyaltyContext(Guid.Empty). Each LoyaltyChanged
 * event replaces that data and resends the context to every configured connection not marked
 * Disconnected. SendContext pushes the context to one app on request. Both paths run their sends
 * through one SyncLastCallExecutor, and Dispose ends the loyalty subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.App.Models.GuestScreen;
using Plugin.Sdk.Services;
using Serilog;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;

namespace Plugin.App.Services;

/// <summary>
/// Сервис контекста гостевого экрана: держит контекст и отправляет его в подключенные приложения.
/// </summary>
public sealed class GsContextService : IGsContextService, IDisposable
{
    private const string UpdateContextMethod = "gs_update_context";

    private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
    private readonly ITerminalService _terminalService;
    private readonly SyncLastCallExecutor _executor;
    private readonly IDisposable _loyaltyChangedSub;

    public GsContextService(
        RemoteConfigurationService<GuestScreenConfig> configurationService,
        ILoyaltyService loyaltyService,
        ITerminalService terminalService,
        ILogger logger)
    {
        _configurationService = configurationService;
        _terminalService = terminalService;
        _executor = new SyncLastCallExecutor(logger, nameof(GsContextService));
        GuestScreenContext = new GuestScreenContext { LoyaltyData = loyaltyService.GetLoyaltyContext(Guid.Empty) };
        _loyaltyChangedSub = loyaltyService.LoyaltyChanged.Subscribe(OnLoyaltyChanged);
    }

    public GuestScreenContext GuestScreenContext { get; }

    public void SendContext(Guid terminalId, string componentKey)
    {
        // The label has the form "componentKey:terminalId", so every call for the same app passes
        // the same label.
        _executor.Execute(() => Send(terminalId, componentKey), $"{componentKey}:{terminalId}");
    }

    private void OnLoyaltyChanged(LoyaltyData loyaltyData)
    {
        GuestScreenContext.LoyaltyData = loyaltyData;
        _executor.Execute(() =>
        {
            // The connection list is read from the configuration at run time, so connections added
            // after construction are included.
            foreach (var connection in _configurationService.Get().AppSettings.Connections.Where(x => !x.Disconnected))
            {
                Send(connection.TerminalId, connection.ComponentKey);
            }
        }, "подключенные приложения");
    }

    private void Send(Guid terminalId, string componentKey)
    {
        // Targets only terminals whose TerminalId attribute equals this id in its default Guid
        // string form.
        var filter = new TerminalFilter
        {
            Attributes = new Dictionary<string, string> { { "TerminalId", terminalId.ToString() } }
        };
        var task = new TerminalTaskBody<object>
        {
            Method = UpdateContextMethod,
            RelativeExpiration = 60,
            Payload = GuestScreenContext
        };
        // Wait blocks the executor's call until the task is created; a failure surfaces here as an
        // exception.
        _terminalService.BulkCreateTaskAsync(componentKey, filter, [task]).Wait();
    }

    public void Dispose()
    {
        // After this, loyalty changes no longer update the context or trigger sends.
        _loyaltyChangedSub.Dispose();
    }
}
