/*
 * Drives the plug-in through its host buttons and through tasks that a simulated app device
 * creates. It then checks the dialogs captured from console output, task status and result, the
 * saved config file and the context pushed back to apps. Most tests use StartedPlugin. Two build
 * the object under test directly: a button handler from a container whose constants carry "prod",
 * and an EqTaskHandler on a context service that throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using Plugin.App.EventsHandlers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.App.Models.ElectronicQueue;
using Plugin.App.Models.GuestScreen;
using Plugin.App.Models.Tasks;
using Plugin.App.Services;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Serilog;
using Serilog.Core;
using TerminalService.Sdk;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Models.Terminals;
using Xunit;

namespace Plugin.App.Tests;

public class PluginTests
{
    /// <summary>
    /// Captions of the two host buttons, in the order the plug-in adds them; in a prod release the
    /// first one is not added.
    /// </summary>
    private const string DevButton = "DEV | Конфигурация GuestScreen";
    private const string ConnectionButton = "Гостевой экран. Подключение приложения";

    [Fact]
    public void StartCreatesEveryHandlerAndDisposeEndsThem()
    {
        var plugin = new StartedPlugin();
        // Starting alone registers both buttons and pushes the electronic queue context twice.
        Assert.Equal([DevButton, ConnectionButton], plugin.Host.Buttons.Select(x => x.Caption));
        Assert.Equal(2, StartedPlugin.Sent("eq_update_context").Count);

        plugin.Dispose();

        Assert.Empty(plugin.Host.Buttons);
        // After disposal nothing handles a new update_eq_context task, so its status stays null.
        using var device = new TerminalServiceClient(Guid.NewGuid(), "guest-screen-app");
        device.BulkCreateTaskAsync(GuestScreenPlugin.ComponentKey, new TerminalFilter(),
            [new TerminalTaskBody<object> { Method = "update_eq_context" }]);
        Assert.Null(StartedPlugin.Sent("update_eq_context").Single().Status);
    }

    [Fact]
    public void ProdReleaseHasNoDevButton()
    {
        var host = new InMemoryHost();
        // The container is built by hand so the constants service gets "prod" as its third
        // argument; with it only the connection button is added.
        var builder = new ContainerBuilder();
        builder.RegisterInstance(host).As<IOperationService>();
        builder.RegisterInstance(new GeneralConstantsService("plugin", 0, "prod")).As<IGeneralConstantsService>();
        builder.RegisterInstance(Logger.None).As<ILogger>();
        builder.RegisterType<DialogService>().As<IDialogService>();
        builder.RegisterType<ViewService>().As<IViewService>();

        using var handler = new PluginButtonHandler(builder.Build());

        Assert.Equal([ConnectionButton], host.Buttons.Select(x => x.Caption));
    }

    [Fact]
    public void ButtonsOpenDialogsAndConnectionNeedsAdmin()
    {
        using var plugin = new StartedPlugin();

        // Buttons are pressed by index. The configurator opens for anyone, but the connection
        // button without admin rights only shows an error notification and opens no connection
        // dialog.
        plugin.Host.PressButton(0, admin: false);
        Assert.Contains("[dialog] GuestScreenConfiguratorViewModel", plugin.Output);
        plugin.Host.PressButton(1, admin: false);
        Assert.Contains("[dialog] notification \"Ошибка\"", plugin.Output);
        Assert.DoesNotContain("GuestScreenConnectionViewModel", plugin.Output);
        plugin.Host.PressButton(1, admin: true);
        Assert.Contains("[dialog] GuestScreenConnectionViewModel", plugin.Output);
    }

    [Fact]
    public void UpdateEqContextPushesTheContextAgainAndCompletesWithIt()
    {
        using var plugin = new StartedPlugin();

        var task = plugin.CreateTask("update_eq_context", null);

        Assert.Equal(TerminalTaskStatus.Complete, task.Status);
        Assert.Contains("\"Generation\"", task.Result);
        // The two context pushes made at start, plus two more while handling the task, give four.
        Assert.Equal(4, StartedPlugin.Sent("eq_update_context").Count);
    }

    [Fact]
    public void UpdateEqContextFailureCompletesAsError()
    {
        // There is no StartedPlugin here, so the shared static task list is cleared by hand under
        // the same lock the helpers take.
        lock (TerminalServiceClient.Tasks) TerminalServiceClient.Tasks.Clear();
        using var device = new TerminalServiceClient(Guid.NewGuid(), "plugin");
        using var handler = new EqTaskHandler(device, new FailingEqContextService(), Logger.None);

        device.BulkCreateTaskAsync("plugin", new TerminalFilter(), [new TerminalTaskBody<object> { Method = "update_eq_context" }]);

        var task = StartedPlugin.Sent("update_eq_context").Single();
        Assert.Equal(TerminalTaskStatus.Error, task.Status);
        // The exception from ForceNotify marks the task as Error, and its message, serialized as a
        // JSON string, becomes the result.
        Assert.Equal("\"no context\"", task.Result);
    }

    [Fact]
    public void GuestScreenSubscribeAddsThenUpdatesTheConnectionAndSendsTheContext()
    {
        using var plugin = new StartedPlugin();
        var terminalId = Guid.NewGuid();
        var received = new ConcurrentQueue<string>();
        using var app = new TerminalServiceClient(terminalId, "guest-screen-app");
        app.SubscribeTaskCreated<GuestScreenContext>("gs_update_context", x => received.Enqueue(x.Method));
        var payload = new AppSubscribePayload { TerminalId = terminalId, ComponentKey = "guest-screen-app", DeviceName = "Tablet" };

        // The first subscribe adds a connection. The second, with the same terminal and component,
        // updates the device name in place. The third has no terminal id and adds nothing, so
        // exactly one connection is saved.
        var first = plugin.CreateTask("guest_screen_subscribe", payload);
        payload.DeviceName = "Tablet 2";
        plugin.CreateTask("guest_screen_subscribe", payload);
        plugin.CreateTask("guest_screen_subscribe", new AppSubscribePayload { DeviceName = "No id" });

        var saved = JsonConvert.DeserializeObject<GuestScreenConfig>(File.ReadAllText(StartedPlugin.ConfigPath));
        var connection = Assert.Single(saved.AppSettings.Connections);
        Assert.Equal((terminalId, "guest-screen-app", "Tablet 2"), (connection.TerminalId, connection.ComponentKey, connection.DeviceName));
        Assert.Contains("Устройство Tablet успешно подключено", plugin.Output);
        Assert.Contains("Устройство Tablet 2 успешно переподключено", plugin.Output);
        Assert.Equal(TerminalTaskStatus.Complete, first.Status);
        Assert.Contains("\"LoyaltyData\"", first.Result);
        // The app's gs_update_context subscription is polled for up to ten seconds until it has
        // received a task.
        StartedPlugin.Until(() => received.Count > 0);
    }

    [Fact]
    public void GetScreensInfoCompletesWithTheScreens()
    {
        using var plugin = new StartedPlugin();

        var task = plugin.CreateTask("get_screens_info", null);

        Assert.Equal(TerminalTaskStatus.Complete, task.Status);
        var screens = JsonConvert.DeserializeObject<List<ScreenInfo>>(task.Result);
        // At least one screen must be primary, with its location caption and a resolution string
        // containing an x.
        Assert.Contains(screens, x => x.Primary && x.Location == "Основной экран" && x.Resolution.Contains('x'));
    }

    [Fact]
    public void UpdateContextWithLoyaltySendsTheContextToConnectedApps()
    {
        var terminalId = Guid.NewGuid();
        var config = new GuestScreenConfig();
        config.LoyaltySettings.LoyaltyEnabled = true;
        config.UiConstants.ClientGreetingMessage = "Hello";
        config.AppSettings.Connections.Add(new AppConnection { TerminalId = terminalId, ComponentKey = "guest-screen-app" });
        using var plugin = new StartedPlugin(config);
        var received = new ConcurrentQueue<GuestScreenContext>();
        using var app = new TerminalServiceClient(terminalId, "guest-screen-app");
        app.SubscribeTaskCreated<GuestScreenContext>("gs_update_context", x => received.Enqueue(x.Payload));

        // With loyalty enabled the operation answers OK. The connected app then receives a context
        // whose greeting is the configured Hello, not the greeting passed in.
        var answer = UpdateContext(plugin, new LoyaltyData { ClientGreetingMessage = "from loyalty" });

        Assert.Equal("\"OK\"", answer);
        StartedPlugin.Until(() => received.Any(x => x.LoyaltyData.ClientGreetingMessage == "Hello"));
    }

    [Fact]
    public void UpdateContextWithoutLoyaltyAnswersThePromotions()
    {
        var config = new GuestScreenConfig();
        config.UiConstants.Promotions = ["Coffee"];
        config.UiConstants.ClientGreetingMessage = "Hello";
        using var plugin = new StartedPlugin(config);

        // With loyalty disabled the answer is a LoyaltyData holding the configured promotions and
        // no greeting, even though a greeting is configured.
        var answer = JsonConvert.DeserializeObject<LoyaltyData>(UpdateContext(plugin, new LoyaltyData()));

        Assert.Equal(["Coffee"], answer.Promotions);
        Assert.Null(answer.ClientGreetingMessage);
    }

    /// <summary>
    /// Calls the external operation the plug-in registered on the host under GuestScreenLoyalty and
    /// UpdateContext, passing the data as JSON, and returns its string answer.
    /// </summary>
    private static string UpdateContext(StartedPlugin plugin, LoyaltyData data)
        => plugin.Host.TryGetExternalOperation("GuestScreenLoyalty", "UpdateContext")(JsonConvert.SerializeObject(data));

    /// <summary>
    /// Context service whose ForceNotify always throws, used to drive the error path of
    /// EqTaskHandler.
    /// </summary>
    private sealed class FailingEqContextService : IEqContextService
    {
        public ElectronicQueueDynamicContext DynamicContext => null;

        public IObservable<ElectronicQueueDynamicContext> DynamicContextChanged => null;

        public void ForceNotify() => throw new InvalidOperationException("no context");
    }
}
