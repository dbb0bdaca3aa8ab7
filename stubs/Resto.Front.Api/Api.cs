// Stand-in for the iikoFront host API (Resto.Front.Api): only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The plug-in class that the host creates.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>Through it the host hands the plug-in its operations and notifications.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }

        public static INotificationService Notifications { get; set; }
    }

    public interface IOperationService
    {
        ITerminalsGroup GetHostTerminalsGroup();

        IRestaurant GetHostRestaurant();

        ITerminal GetHostTerminal();

        IReadOnlyList<IKitchenOrder> GetKitchenOrders();

        IOrder TryGetOrderById(Guid orderId);

        IClient TryGetClientById(Guid clientId);

        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)> callback);

        void AddNotificationMessage(string message);

        /// <summary>Adds a handler, JSON in and out, to the host's table of external operations.</summary>
        IDisposable AddExternalOperation(string serviceName, string operationName, Func<string, string> handler);

        /// <summary>The handler of an external operation, or null when nobody registered it.</summary>
        Func<string, string> TryGetExternalOperation(string serviceName, string operationName);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }

        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }
}
