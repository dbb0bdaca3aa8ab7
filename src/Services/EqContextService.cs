/*
 * Keeps an electronic-queue context, with InProgress and Ready lists of orders, in step with
 * kitchen orders, and publishes it through DynamicContextChanged. The constructor hashes the
 * ElectronicQueue config section and fills the queue from the current kitchen orders. It then
 * subscribes to kitchen-order and order change streams and emits a forced first snapshot.
 * Kitchen-order events move items between the two lists, add them or remove them, and order events
 * refresh the guest and loyalty data of queued items. Handlers act only when TerminalHelper
 * reports the main terminal. Every change goes through NotifyChanged, which emits only when the
 * serialized context differs from the last one emitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Newtonsoft.Json;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.App.Models.ElectronicQueue;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Serilog;
using TerminalService.Sdk.Interfaces;

namespace Plugin.App.Services;

public sealed class EqContextService : IEqContextService, IDisposable
{
    /// <summary>
    /// Exposes the subject only as an observable, so subscribers can read emissions but cannot push
    /// values into it.
    /// </summary>
    public IObservable<ElectronicQueueDynamicContext> DynamicContextChanged
        => _dynamicContextChanged.AsObservable();

    /// <summary>
    /// One instance is mutated in place for the service's lifetime, so each emission passes the
    /// same object reference.
    /// </summary>
    public ElectronicQueueDynamicContext DynamicContext { get; private set; }

    private readonly System.Reactive.Subjects.ISubject<ElectronicQueueDynamicContext> _dynamicContextChanged =
        new System.Reactive.Subjects.Subject<ElectronicQueueDynamicContext>();

    /// <summary>
    /// Guards list mutation together with the NotifyChanged call that follows it, so a snapshot is
    /// serialized and versioned as one step.
    /// </summary>
    private readonly object _dynamicContextLock = new();

    /// <summary>
    /// Compact JSON of the context as it was last emitted, including its Version; NotifyChanged
    /// compares against it to skip emissions when nothing changed.
    /// </summary>
    private string _lastContextJson;
    /// <summary>
    /// A config change only replaces this hash; the context picks it up on the next NotifyChanged,
    /// and the change is not emitted by itself.
    /// </summary>
    private string _staticContextHash;

    private readonly IDisposable _kitchenOrderChangedSub;
    private readonly IDisposable _orderChangedSub;
    private readonly IDisposable _configChangedSub;

    private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
    private readonly INotificationService _notificationService;
    private readonly IOperationService _operationService;
    private readonly ILoyaltyService _loyaltyService;
    private readonly LazyCache.IAppCache _appCache;
    private readonly ILogger _logger;

    private readonly Guid _terminalId = Guid.Empty;
    
    public EqContextService(
        RemoteConfigurationService<GuestScreenConfig> configurationService,
        Plugin.Sdk.Interfaces.IGeneralConstantsService constantsService,
        INotificationService notificationService,
        IOperationService operationService,
        ILoyaltyService loyaltyService,
        IDeviceService deviceService,
        LazyCache.IAppCache appCache,
        ILogger logger)
    {
        _configurationService = configurationService;
        _notificationService = notificationService;
        _operationService = operationService;
        _loyaltyService = loyaltyService;
        _appCache = appCache;
        _logger = logger;
        _terminalId = deviceService.TryGetDeviceGuid();

        // Both hash sites serialize with Formatting.Indented, so identical config yields an
        // identical hash; changing the formatting in only one place would make equal configs look
        // different.
        _staticContextHash = _configurationService.Get().ElectronicQueue.ToJson(Formatting.Indented).ToSha256Hash();
        _configChangedSub = _configurationService.Changed.Subscribe(x => _staticContextHash = x.ElectronicQueue.ToJson(Formatting.Indented).ToSha256Hash());

        // Generation is the first 8 characters of a new GUID, so it differs for each service
        // instance. Version starts at 0, and the forced notify at the end of the constructor makes
        // the first emitted Version 1.
        DynamicContext = new ElectronicQueueDynamicContext
        {
            Generation = Guid.NewGuid().ToString().Substring(0, 8),
            Version = 0,
            Queue = InitializeQueue(),
            TerminalId = _terminalId,
            ComponentKey = constantsService.ComponentKey,
            StaticContextHash = _staticContextHash,
        };
        
        // GroupBy per kitchen order id plus Throttle means a burst of changes to one order is
        // handled once, 200 ms after its last change, using the latest state. Other orders are
        // throttled independently, and handlers run on the main-thread scheduler.
        _kitchenOrderChangedSub = _notificationService
            .KitchenOrderChanged
            .GroupBy(args => args.Entity.Id)
            .SelectMany(orderStream => orderStream.Throttle(200.Milliseconds()))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnKitchenOrderChanged);

        // Same pattern for orders with a longer 1000 ms quiet window, so repeated edits to one
        // order trigger a single client refresh.
        _orderChangedSub = _notificationService
            .OrderChanged
            .GroupBy(args => args.Entity.Id)
            .SelectMany(orderStream => orderStream.Throttle(1000.Milliseconds()))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(OnOrderChanged);
        
        _logger.Verbose("[{ServiceName}] Инциализирован контекст электронной очереди: \n{Context}", 
            nameof(EqContextService), JsonConvert.SerializeObject(DynamicContext, Formatting.Indented));
        
        // Sets the comparison baseline and emits Version 1. The subject does not replay, so later
        // subscribers must read DynamicContext or call ForceNotify.
        NotifyChanged(true);
    }
    
    /// <summary>
    /// Keeps only kitchen orders that are in progress or ready and have a non-empty BaseOrderId.
    /// Entries whose base order cannot be found come back null and are dropped. Every item gets the
    /// startup time as StatusChangedAt.
    /// </summary>
    private ElectronicQueueState InitializeQueue()
    {
        var activeOrders = _operationService.GetKitchenOrders()
            .Where(x => x.IsInProgress() || x.IsReady())
            .Where(x => x.BaseOrderId != Guid.Empty)
            .Select(GetQueueOrderSummary)
            .Where(x => x != null)
            .ToList();

        return new ElectronicQueueState
        {
            InProgress = activeOrders.Where(x => x.IsInProgress()).Select(ToQueueOrderItem).ToList(),
            Ready = activeOrders.Where(x => x.IsReady()).Select(ToQueueOrderItem).ToList()
        };
    }
    
    /// <summary>
    /// Handles only client changes on orders that are already queued. With no client on the order,
    /// the item is cleared only if it had a ClientId. Otherwise the tag is resolved and applied;
    /// ChangeClientInfoInQueue ignores orders that are not queued.
    /// </summary>
    private void OnOrderChanged(EntityChangedEventArgs<IOrder> args)
    {
        if (!TerminalHelper.IsMainTerminal(_operationService, _appCache))
        {
            return;
        }

        var client = GetClient(args.Entity);
        if (client is null)
        {
            // Queue item Id holds the base order id, so it is matched against IOrder.Id here, not
            // against KitchenOrderId.
            var clientId = DynamicContext.Queue.InProgress.FirstOrDefault(x => x.Id == args.Entity.Id)?.ClientId
                           ?? DynamicContext.Queue.Ready.FirstOrDefault(x => x.Id == args.Entity.Id)?.ClientId;
            if (!clientId.HasValue)
            {
                return;
            }
            
            _logger.Information("Из заказа {Num}:{Id} удалили клиента.", args.Entity.Number, args.Entity.Id);
            ChangeClientInfoInQueue(args.Entity, null, null);
            return;
        }
        
        _logger.Information("Для заказа {Num}:{Id} найден клиент {ClientName}:{ClientId}, тег лояльности которого нужно проверить.", 
            args.Entity.Number, args.Entity.Id, client.Name, client.Id);
        
        var tag = _loyaltyService.ResolveLoyaltyTag(client.Id);
        ChangeClientInfoInQueue(args.Entity, client, tag);
    }

    /// <summary>
    /// A whitespace tag is stored as null. If the same client and tag are applied again, the JSON
    /// is unchanged and no new version is emitted.
    /// </summary>
    private void ChangeClientInfoInQueue(IOrder order, IClient client, string newTag)
    {
        lock (_dynamicContextLock)
        {
            var item = DynamicContext.Queue.InProgress.FirstOrDefault(x => x.Id == order.Id) 
                       ?? DynamicContext.Queue.Ready.FirstOrDefault(x => x.Id == order.Id);
            if (item is null)
            {
                return;
            }

            item.ClientId = client?.Id;
            item.GuestName = client?.Name;
            item.LoyaltyTag = string.IsNullOrWhiteSpace(newTag) ? null : newTag;
            NotifyChanged();
        }
    }
    
    /// <summary>
    /// Checks kitchen orders by which list holds them. InProgress to ready moves the item to Ready;
    /// InProgress to any other state removes it. Ready to in progress moves it back; Ready to any
    /// other state removes it. An unqueued order is added to InProgress or Ready when in one of
    /// those states and is otherwise ignored.
    /// </summary>
    private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
    {
        if (!TerminalHelper.IsMainTerminal(_operationService, _appCache))
        {
            return;
        }
        
        _logger.Debug("[{ServiceName}] Сработало событие изменения кухонного заказа {Id}, baseOrder: {BaseNum}:{BaseId}. ProcessingStatuses: {Statuses}", 
            nameof(EqContextService), args.Entity.Id, args.Entity.Number, args.Entity.BaseOrderId, args.Entity.Items.Select(x => x.ProcessingStatus));
        
        // Membership is tested by KitchenOrderId, because one base order's item is keyed to the
        // kitchen order that created it.
        if (DynamicContext.Queue.InProgress.Any(x => x.KitchenOrderId == args.Entity.Id))
        {
            if (args.Entity.IsInProgress())
            {
                return;
            }

            if (args.Entity.IsReady())
            {
                lock (_dynamicContextLock)
                {
                    MoveToReady(args.Entity.Id);
                    NotifyChanged();
                }
            }
            else
            {
                lock (_dynamicContextLock)
                {
                    DeleteFromInProgressQueue(args.Entity.Id);
                    NotifyChanged();
                }
            }
        }
        else if (DynamicContext.Queue.Ready.Any(x => x.KitchenOrderId == args.Entity.Id))
        {
            // The item goes to the end of InProgress and its StatusChangedAt is reset.
            if (args.Entity.IsInProgress())
            {
                _logger.Fatal("Статус заказа {Num}:{Id} изменился с Ready на InProgress.", args.Entity.Number, args.Entity.BaseOrderId);
                lock (_dynamicContextLock)
                {
                    MoveToInProgress(args.Entity.Id);
                    NotifyChanged();
                }
            }
            else if (!args.Entity.IsReady())
            {
                lock (_dynamicContextLock)
                {
                    DeleteFromReadyQueue(args.Entity.Id);
                    NotifyChanged();
                }
            }
        }
        else
        {
            // The summary is built before taking the lock because it queries the operation and
            // loyalty services.
            if (args.Entity.IsInProgress())
            {
                var newActive = GetQueueOrderSummary(args.Entity);
                if (newActive is null)
                {
                    _logger.WithoutSentry().Warning("Заказ кухни {Id} не попадёт в очередь т.к. базовый заказ для него не был найден", args.Entity.Id);
                    return;
                }
                var queueOrder = ToQueueOrderItem(newActive);
                lock (_dynamicContextLock)
                {
                    DynamicContext.Queue.InProgress.Add(queueOrder);
                    NotifyChanged();
                }
            }
            else if (args.Entity.IsReady())
            {
                _logger.Fatal("Новый заказ на кухонном экране {Num}:{Id} сразу попадёт в Ready очередь.", args.Entity.Number, args.Entity.BaseOrderId);
                
                var newReady = GetQueueOrderSummary(args.Entity);
                if (newReady is null)
                {
                    _logger.WithoutSentry().Warning("Заказ кухни {Id} не попадёт в очередь т.к. базовый заказ для него не был найден", args.Entity.Id);
                    return;
                }
                var queueOrder = ToQueueOrderItem(newReady);
                lock (_dynamicContextLock)
                {
                    DynamicContext.Queue.Ready.Add(queueOrder);
                    NotifyChanged();
                }
            }
        }
    }

    /// <summary>
    /// Returns null for a missing client, so GetQueueOrderSummary can pass a client-less order
    /// straight through.
    /// </summary>
    private string ResolveLoyaltyTag(IClient client)
    {
        if (client is null)
        {
            return null;
        }

        return _loyaltyService.ResolveLoyaltyTag(client.Id);
    }
    
    /// <summary>
    /// The hash is copied in before serializing, so a config change counts as a difference on the
    /// next call. Version is incremented only after the comparison, and the baseline is stored
    /// after the increment. An unchanged queue then serializes equal to the baseline, for example
    /// Version 3 against Version 3, and is skipped.
    /// </summary>
    private void NotifyChanged(bool force = false)
    {
        DynamicContext.StaticContextHash = _staticContextHash;
        var json = JsonConvert.SerializeObject(DynamicContext);
        
        if (json != _lastContextJson || force)
        {
            DynamicContext.Version++;
            _dynamicContextChanged.OnNext(DynamicContext);
            _logger.Verbose("[{ServiceName}] Сработало событие изменения контекста электронной очереди: \n{Context}", 
                nameof(EqContextService), JsonConvert.SerializeObject(DynamicContext, Formatting.Indented));
            _lastContextJson = JsonConvert.SerializeObject(DynamicContext);
        }
    }

    /// <summary>
    /// Re-emits the current context without incrementing Version or updating the comparison
    /// baseline.
    /// </summary>
    public void ForceNotify()
    {
        _dynamicContextChanged.OnNext(DynamicContext);
    }

    /// <summary>
    /// Only the first customer id is used. An empty list yields Guid.Empty, which is treated as no
    /// client.
    /// </summary>
    private IClient GetClient(IOrder order)
    {
        var clientId = order.CustomerIds.FirstOrDefault();
        if (clientId == Guid.Empty)
        {
            return null;
        }

        return _operationService.TryGetClientById(clientId);
    }
    
    /// <summary>
    /// StatusChangedAt uses local time at the moment the item is created.
    /// </summary>
    private static QueueOrderItem ToQueueOrderItem(QueueOrderSummary summary)
    {
        return new QueueOrderItem()
        {
            Id = summary.BaseOrder.Id,
            KitchenOrderId = summary.KitchenOrder.Id,
            Number = summary.BaseOrder.Number,
            OrderSource = summary.BaseOrder.OriginName,
            GuestName = summary.BaseOrder.GuestName,
            ClientId = summary.BaseOrder.ClientId,
            LoyaltyTag = summary.BaseOrder.LoyaltyTag,
            StatusChangedAt = DateTime.Now,
        };
    }
    
    /// <summary>
    /// Returns null when the base order is not found, which callers treat as "do not queue". Client
    /// and loyalty tag are resolved here, so new items carry guest data from the start.
    /// </summary>
    private QueueOrderSummary GetQueueOrderSummary(IKitchenOrder kitchenOrder)
    {
        var order = _operationService.TryGetOrderById(kitchenOrder.BaseOrderId);
        if (order is null)
        {
            _logger.WithoutSentry().Error("Заказ кухни {Id} имел пустой базовый заказ", kitchenOrder.Id);
            return null;
        }
        
        var client = GetClient(order);
        var tag = ResolveLoyaltyTag(client);
        
        return new QueueOrderSummary()
        {
            KitchenOrder = new SimplifiedKitchenOrder()
            {
                Id = kitchenOrder.Id,
                Items = kitchenOrder.Items.Select(item => new SimplifiedKitchenOrderItem()
                {
                    Deleted = item.Deleted,
                    ProcessingStatus = item.ProcessingStatus,
                    Processing1BeginTime = item.Processing1BeginTime,
                    Processing2BeginTime = item.Processing2BeginTime,
                    Processing3BeginTime = item.Processing3BeginTime,
                    Processing4BeginTime = item.Processing4BeginTime,
                    EstimatedCookingBeginTime = item.EstimatedCookingBeginTime,
                    ProcessingCompleteTime = item.ProcessingCompleteTime
                }).ToList()
            },
            BaseOrder = new SimplifiedBaseOrder
            {
                Id = order.Id,
                Number = order.Number.ToString(),
                OriginName = order.OriginName,
                OpenTime = order.OpenTime,
                BillTime = order.BillTime,
                GuestName = client?.Name,
                ClientId = client?.Id,
                LoyaltyTag = string.IsNullOrWhiteSpace(tag) ? null : tag
            }
        };
    }

    /// <summary>
    /// Moves the first item with this KitchenOrderId, appends it to the end of the target list and
    /// stamps the move time. It returns false when the item is absent; callers still call
    /// NotifyChanged, which emits nothing if the JSON is unchanged.
    /// </summary>
    private bool MoveOrder(
        Guid kitchenOrderId,
        List<QueueOrderItem> from,
        List<QueueOrderItem> to)
    {
        var order = from.FirstOrDefault(x => x.KitchenOrderId == kitchenOrderId);
        if (order is null)
        {
            return false;
        }

        from.Remove(order);
        order.StatusChangedAt = DateTime.Now;
        to.Add(order);

        return true;
    }
    
    private bool MoveToReady(Guid kitchenOrderId)
        => MoveOrder(kitchenOrderId, DynamicContext.Queue.InProgress, DynamicContext.Queue.Ready);

    private bool MoveToInProgress(Guid kitchenOrderId)
        => MoveOrder(kitchenOrderId, DynamicContext.Queue.Ready, DynamicContext.Queue.InProgress);
    
    private bool DeleteFromReadyQueue(Guid kitchenOrderId) 
        => RemoveOrder(kitchenOrderId, DynamicContext.Queue.Ready);

    private bool DeleteFromInProgressQueue(Guid kitchenOrderId) 
        => RemoveOrder(kitchenOrderId, DynamicContext.Queue.InProgress);
    
    /// <summary>
    /// Removes only the first matching item and returns whether one was found.
    /// </summary>
    private bool RemoveOrder(Guid kitchenOrderId, List<QueueOrderItem> source)
    {
        var order = source.FirstOrDefault(x => x.KitchenOrderId == kitchenOrderId);
        if (order is null)
        {
            return false;
        }

        source.Remove(order);
        return true;
    }

    /// <summary>
    /// Stops all three subscriptions, so DynamicContext keeps its last state.
    /// </summary>
    public void Dispose()
    {
        _kitchenOrderChangedSub?.Dispose();
        _orderChangedSub?.Dispose();
        _configChangedSub?.Dispose();
    }
}
