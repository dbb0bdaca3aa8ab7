// Stand-in for the iikoFront host itself, which is not rebuilt: a plain in-memory host that holds orders,
// kitchen orders, clients, the host terminal and its group, raises the two notifications when its state
// changes, keeps the plugins-menu buttons so that they can be pressed and writes out its notification messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public sealed class InMemoryHost : IOperationService, INotificationService
    {
        private readonly Dictionary<Guid, Order> _orders = new();
        private readonly Dictionary<Guid, KitchenOrder> _kitchenOrders = new();
        private readonly Dictionary<Guid, Client> _clients = new();
        private readonly Dictionary<string, Func<string, string>> _externalOperations = new();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new();
        private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> _kitchenOrderChanged = new();

        /// <param name="isMainTerminal">Whether the host terminal is the main terminal of its group.</param>
        public InMemoryHost(bool isMainTerminal = true)
        {
            TerminalsGroup.MainTerminal = isMainTerminal ? Terminal : new Terminal();
        }

        public Terminal Terminal { get; } = new();

        public TerminalsGroup TerminalsGroup { get; } = new();

        public Restaurant Restaurant { get; } = new();

        public List<(string Caption, Action<(IViewManager, IReceiptPrinter)> Callback)> Buttons { get; } = [];

        /// <summary>Whether the user at the terminal has admin rights.</summary>
        public bool UserIsAdmin { get; private set; }

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => _kitchenOrderChanged;

        /// <summary>Adds or changes an order and raises OrderChanged.</summary>
        public void SetOrder(Order order)
        {
            lock (_orders) _orders[order.Id] = order;
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
        }

        /// <summary>Adds or changes a kitchen order and raises KitchenOrderChanged.</summary>
        public void SetKitchenOrder(KitchenOrder order)
        {
            lock (_kitchenOrders) _kitchenOrders[order.Id] = order;
            _kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(order));
        }

        public void SetClient(Client client)
        {
            lock (_clients) _clients[client.Id] = client;
        }

        /// <summary>Presses the plugins-menu button at that index as a user with or without admin rights.</summary>
        public void PressButton(int index, bool admin)
        {
            UserIsAdmin = admin;
            Buttons[index].Callback((new HostViewManager(this), null));
        }

        public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;

        public IRestaurant GetHostRestaurant() => Restaurant;

        public ITerminal GetHostTerminal() => Terminal;

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders()
        {
            lock (_kitchenOrders) return _kitchenOrders.Values.ToList();
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_orders) return _orders.TryGetValue(orderId, out var order) ? order : null;
        }

        public IClient TryGetClientById(Guid clientId)
        {
            lock (_clients) return _clients.TryGetValue(clientId, out var client) ? client : null;
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)> callback)
        {
            var button = (caption, callback);
            Buttons.Add(button);
            return Disposable.Create(() => Buttons.Remove(button));
        }

        public void AddNotificationMessage(string message)
        {
            Console.WriteLine($"[iikoFront] notification: {message}");
        }

        public IDisposable AddExternalOperation(string serviceName, string operationName, Func<string, string> handler)
        {
            var key = serviceName + "/" + operationName;
            lock (_externalOperations) _externalOperations[key] = handler;
            return Disposable.Create(() => { lock (_externalOperations) _externalOperations.Remove(key); });
        }

        public Func<string, string> TryGetExternalOperation(string serviceName, string operationName)
        {
            lock (_externalOperations)
                return _externalOperations.TryGetValue(serviceName + "/" + operationName, out var handler) ? handler : null;
        }
    }

    /// <summary>The host's view manager of the terminal where a button was pressed.</summary>
    public sealed class HostViewManager(InMemoryHost host) : IViewManager
    {
        public InMemoryHost Host { get; } = host;
    }
}
