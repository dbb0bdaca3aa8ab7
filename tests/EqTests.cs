/*
 * Tests of the electronic-queue and loyalty parts of the plug-in. Most of them start the whole
 * plug-in against an in-memory host through StartedPlugin, change orders and kitchen orders on
 * that host, and read back the contexts the plug-in sent as "eq_update_context" tasks. The loyalty
 * tests instead build a LoyaltyService directly over a host and a configuration kept in a fresh
 * temporary file, and register fake loyalty operations in the host's table of external operations.
 * The fixture order, kitchen order and item are instance fields, so xUnit gives each test its own
 * copies, and the helpers change them in place and resend them.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App.Models.Config;
using Plugin.App.Models.ElectronicQueue;
using Plugin.App.Models.GuestScreen;
using Plugin.App.Services;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Serilog.Core;
using TerminalService.Sdk;
using Xunit;

namespace Plugin.App.Tests;

public class EqTests
{
    /// <summary>
    /// The base order of the fixture; its number 7 and origin "Kiosk" are what the first test
    /// expects on the queue item as Number "7" and OrderSource.
    /// </summary>
    private readonly Order _order = new() { Number = 7, OriginName = "Kiosk" };
    /// <summary>
    /// The single kitchen item, shared by reference: SetStatus changes its status in place and
    /// resends the kitchen order that holds it.
    /// </summary>
    private readonly KitchenOrderItem _item = new() { ProcessingStatus = KitchenOrderItemProcessingStatus.Processing1 };
    private readonly KitchenOrder _kitchenOrder = new();

    public EqTests()
    {
        // BaseOrderId ties the kitchen order to _order, whose Number and OriginName the first test
        // expects to see on the queue item.
        _kitchenOrder.BaseOrderId = _order.Id;
        _kitchenOrder.Items = [_item];
    }

    [Fact]
    public void QueueFollowsTheKitchenFromTheStartAndRaisesVersion()
    {
        // Cooking is passed as setUp, so the host already holds the order and its kitchen order
        // when the test first reads the queue.
        using var plugin = new StartedPlugin(setUp: Cooking);
        // The first context sent; its Version is the base that each later context is compared
        // with.
        var start = LastContext();
        var item = Assert.Single(start.Queue.InProgress);
        Assert.Equal(("7", "Kiosk"), (item.Number, item.OrderSource));

        // Processed must move the item to Ready; SetStatus waits until a sent context has exactly
        // one Ready item and returns that context.
        var ready = SetStatus(plugin, KitchenOrderItemProcessingStatus.Processed, x => x.Queue.Ready.Count == 1);
        Assert.Empty(ready.Queue.InProgress);
        // The Ready item must carry a later StatusChangedAt than the first in-progress one, so the
        // timestamp follows the status change.
        Assert.True(ready.Queue.Ready[0].StatusChangedAt > item.StatusChangedAt);
        // Going from Processed back to Processing2 must return the item to InProgress.
        var back = SetStatus(plugin, KitchenOrderItemProcessingStatus.Processing2, x => x.Queue.InProgress.Count == 1);
        // Served must take the item out of both lists, which the next assertion checks for Ready.
        var served = SetStatus(plugin, KitchenOrderItemProcessingStatus.Served, x => x.Queue.InProgress.Count == 0);

        Assert.Empty(served.Queue.Ready);
        // Each of the three status changes must raise Version by exactly one: if start.Version is
        // 5, then ready, back and served carry 6, 7 and 8.
        Assert.Equal([start.Version + 1, start.Version + 2, start.Version + 3], new[] { ready, back, served }.Select(x => x.Version));
    }

    [Fact]
    public void QueueAtTheStartTakesMixedKitchenOrdersAsTheKitchenWouldMoveThem()
    {
        // Adds a new order with that number and a kitchen order over it holding the given items;
        // each Set call raises its own notification.
        void Mixed(InMemoryHost host, int number, params KitchenOrderItem[] items)
        {
            var order = new Order { Number = number };
            host.SetOrder(order);
            host.SetKitchenOrder(new KitchenOrder { BaseOrderId = order.Id, Items = items });
        }

        // Builds a kitchen item with the given status and an optional deleted flag.
        KitchenOrderItem Item(KitchenOrderItemProcessingStatus status, bool deleted = false) => new() { ProcessingStatus = status, Deleted = deleted };
        using var plugin = new StartedPlugin(setUp: host =>
        {
            Mixed(host, 1, Item(KitchenOrderItemProcessingStatus.Idle), Item(KitchenOrderItemProcessingStatus.Processing1));
            Mixed(host, 2, Item(KitchenOrderItemProcessingStatus.Served), Item(KitchenOrderItemProcessingStatus.Processed));
            Mixed(host, 3, Item(KitchenOrderItemProcessingStatus.Idle, deleted: true), Item(KitchenOrderItemProcessingStatus.Processing2));
            Mixed(host, 4, Item(KitchenOrderItemProcessingStatus.Idle));
        });

        var queue = LastContext().Queue;
        // Order 1 (Idle, Processing1) and order 3 (deleted Idle, Processing2) must be in progress,
        // in that order. Order 2 (Served, Processed) must be ready. Order 4, which has only an
        // Idle item, must appear in neither list.
        Assert.Equal(["1", "3"], queue.InProgress.Select(x => x.Number));
        Assert.Equal(["2"], queue.Ready.Select(x => x.Number));
    }

    [Fact]
    public void GuestNameAndLoyaltyTagFollowTheOrdersClient()
    {
        var config = new GuestScreenConfig();
        // Only "vip" is configured, and it is active, so it is the tag that the client's answer
        // below can match.
        config.ElectronicQueue.Loyalty.Tags["vip"] = new LoyaltyTagSettings { Active = true };
        var client = new Client { Name = "Bob" };
        using var plugin = new StartedPlugin(config, setUp: host =>
        {
            Cooking(host);
            host.SetClient(client);
            // The fake loyalty operation answers ["vip"] for any client; it is registered before
            // the plug-in starts.
            host.AddExternalOperation("GuestScreenLoyalty", "GetClientTags", _ => "[\"vip\"]");
        });

        // The client is attached only after start, so the resent order must bring GuestName "Bob"
        // and LoyaltyTag "vip" into a later context.
        _order.CustomerIds = [client.Id];
        plugin.Host.SetOrder(_order);
        StartedPlugin.Until(() => LastContext().Queue.InProgress[0] is { GuestName: "Bob", LoyaltyTag: "vip" });
        // Counts the contexts sent so far; resending the unchanged order must not add one.
        var sent = StartedPlugin.Sent("eq_update_context").Count;
        plugin.Host.SetOrder(_order);
        // Waits 1.3 seconds so that any context caused by the repeated order would have been sent
        // before counting again.
        System.Threading.Thread.Sleep(1300);
        Assert.Equal(sent, StartedPlugin.Sent("eq_update_context").Count);
        // Removing every customer must clear GuestName, LoyaltyTag and ClientId on the queue item.
        _order.CustomerIds = [];
        plugin.Host.SetOrder(_order);
        StartedPlugin.Until(() => LastContext().Queue.InProgress[0] is { GuestName: null, LoyaltyTag: null, ClientId: null });
    }

    [Fact]
    public void QueueGoesToTheTerminalGroupAndTheRestaurant()
    {
        using var plugin = new StartedPlugin();
        var received = new ConcurrentQueue<string>();
        // Two extra devices of component "electronic-queue-app": one filtered by the terminal
        // group's id, the other by the restaurant's department id.
        using var byGroup = new TerminalServiceClient(Guid.NewGuid(), "electronic-queue-app",
            new() { ["Subscription.ElectronicQueue.TerminalGroup.Id"] = plugin.Host.TerminalsGroup.Id.ToString() });
        using var byRestaurant = new TerminalServiceClient(Guid.NewGuid(), "electronic-queue-app",
            new() { ["Subscription.ElectronicQueue.Restaurant.Id"] = plugin.Host.Restaurant.DepartmentId.ToString() });
        byGroup.SubscribeTaskCreated<ElectronicQueueDynamicContext>("eq_update_context", _ => received.Enqueue("group"));
        byRestaurant.SubscribeTaskCreated<ElectronicQueueDynamicContext>("eq_update_context", _ => received.Enqueue("restaurant"));

        // The in-memory terminal service calls handlers inline, so both handlers have run before
        // the assertion; the expected order is group first, then restaurant.
        plugin.CreateTask("update_eq_context", null);

        Assert.Equal(["group", "restaurant"], received);
    }

    [Fact]
    public void TerminalThatIsNotMainSendsNothingAndDoesNotFollowTheKitchen()
    {
        // The host terminal is not the main terminal of its group.
        using var plugin = new StartedPlugin(isMainTerminal: false);

        Cooking(plugin.Host);
        // Gives the plug-in half a second to react to the kitchen notifications before checking
        // that it did not.
        System.Threading.Thread.Sleep(500);
        // CreateTask returns the server task, whose Result holds the JSON the plug-in completed it
        // with.
        var task = plugin.CreateTask("update_eq_context", null);

        Assert.Empty(StartedPlugin.Sent("eq_update_context"));
        // The answer's queue must be empty even though the kitchen order is cooking.
        Assert.Empty(JsonConvert.DeserializeObject<ElectronicQueueDynamicContext>(task.Result).Queue.InProgress);
    }

    [Fact]
    public void LoyaltyContextOfAnOrderIsTheLoyaltyPluginsDataWithUiConstants()
    {
        var (loyalty, host, config) = CreateLoyaltyService();
        config.LoyaltySettings.LoyaltyEnabled = true;
        config.UiConstants.ClientGreetingMessage = "Hello";
        config.UiConstants.Promotions = ["Coffee"];
        var asked = Guid.Empty;
        // The fake GetLoyaltyData records the order id it was asked about and returns an empty
        // LoyaltyData, so greeting and promotions can only come from the configuration.
        host.AddExternalOperation("GuestScreenLoyalty", "GetLoyaltyData", json =>
        {
            asked = JsonConvert.DeserializeObject<Guid>(json);
            return JsonConvert.SerializeObject(new LoyaltyData());
        });
        var orderId = Guid.NewGuid();

        var on = loyalty.GetLoyaltyContext(orderId);
        // config is the same instance the service reads through Get, so this switch affects the
        // second call.
        config.LoyaltySettings.LoyaltyEnabled = false;
        var off = loyalty.GetLoyaltyContext(orderId);

        Assert.Equal(orderId, asked);
        Assert.Equal("Hello", on.ClientGreetingMessage);
        Assert.Equal(["Coffee"], on.Promotions);
        // With loyalty off, the greeting is dropped but the promotions are still copied from
        // UiConstants.
        Assert.Null(off.ClientGreetingMessage);
        Assert.Equal(["Coffee"], off.Promotions);
    }

    [Fact]
    public void LoyaltyTagIsTheFirstActiveCommonTagAskedOncePerClient()
    {
        var (loyalty, host, config) = CreateLoyaltyService();
        config.ElectronicQueue.Loyalty.Tags["gold"] = new LoyaltyTagSettings { Active = true, SortOrder = 2 };
        config.ElectronicQueue.Loyalty.Tags["vip"] = new LoyaltyTagSettings { Active = true, SortOrder = 1 };
        // Of the client's tags silver, gold and vip, silver is inactive; among the active ones vip
        // has the lower SortOrder (1 against 2), so vip is the expected tag.
        config.ElectronicQueue.Loyalty.Tags["silver"] = new LoyaltyTagSettings { Active = false, SortOrder = 0 };
        var calls = 0;
        host.AddExternalOperation("GuestScreenLoyalty", "GetClientTags", _ => { calls++; return "[\"silver\",\"gold\",\"vip\"]"; });
        var clientId = Guid.NewGuid();

        Assert.Equal("vip", loyalty.ResolveLoyaltyTag(clientId));
        Assert.Equal("vip", loyalty.ResolveLoyaltyTag(clientId));
        // The second lookup for the same client must not call the operation again.
        Assert.Equal(1, calls);
    }

    [Theory]
    [InlineData(false, "[\"vip\"]")]
    [InlineData(true, "[\"other\"]")]
    [InlineData(true, "[]")]
    [InlineData(true, null)]
    public void LoyaltyTagIsNoneWithoutAnActiveCommonTag(bool active, string clientTags)
    {
        var (loyalty, host, config) = CreateLoyaltyService();
        config.ElectronicQueue.Loyalty.Tags["vip"] = new LoyaltyTagSettings { Active = active };
        // With null, nothing is registered, so the lookup finds no operation.
        if (clientTags != null)
        {
            host.AddExternalOperation("GuestScreenLoyalty", "GetClientTags", _ => clientTags);
        }

        Assert.Null(loyalty.ResolveLoyaltyTag(Guid.NewGuid()));
    }

    /// <summary>
    /// Puts the fixture order and its kitchen order in the host, raising OrderChanged and then
    /// KitchenOrderChanged.
    /// </summary>
    private void Cooking(InMemoryHost host)
    {
        host.SetOrder(_order);
        host.SetKitchenOrder(_kitchenOrder);
    }

    /// <summary>
    /// Changes the shared item's status, resends the kitchen order, polls until done holds for the
    /// latest sent context, and returns that context.
    /// </summary>
    private ElectronicQueueDynamicContext SetStatus(
        StartedPlugin plugin, KitchenOrderItemProcessingStatus status, Func<ElectronicQueueDynamicContext, bool> done)
    {
        _item.ProcessingStatus = status;
        plugin.Host.SetKitchenOrder(_kitchenOrder);
        StartedPlugin.Until(() => done(LastContext()));
        return LastContext();
    }

    /// <summary>
    /// Deserializes the payload of the last "eq_update_context" task; Last throws if none has been
    /// sent yet.
    /// </summary>
    private static ElectronicQueueDynamicContext LastContext()
        => JsonConvert.DeserializeObject<ElectronicQueueDynamicContext>(StartedPlugin.Sent("eq_update_context").Last().Payload);

    private static (LoyaltyService, InMemoryHost, GuestScreenConfig) CreateLoyaltyService()
    {
        var host = new InMemoryHost();
        // A fresh temporary file name that does not exist yet, so Get creates a default
        // GuestScreenConfig and keeps that one instance.
        var configuration = new RemoteConfigurationService<GuestScreenConfig>(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
        var loyalty = new LoyaltyService(configuration, new GeneralConstantsService("plugin", 0, "dev"), host, new CachingService(), Logger.None);
        // Returns the kept configuration instance, so tests can change settings on it after the
        // service is built and the service sees those changes.
        return (loyalty, host, configuration.Get());
    }
}
