using System.Linq;
using Plugin.App.Models.ElectronicQueue;
using Resto.Front.Api.Data.Kitchen;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Расширения для определения статуса приготовления kitchen-заказа.
    /// </summary>
    public static class KitchenOrderStatusExtensions
    {
        /// <summary>
        /// The &gt;= and &lt; checks below rely on the numeric order of these enum values, with
        /// cooking before prepared and prepared before served.
        /// </summary>
        private const KitchenOrderItemProcessingStatus CookingStatus = KitchenOrderItemProcessingStatus.Processing1;
        private const KitchenOrderItemProcessingStatus PreparedStatus = KitchenOrderItemProcessingStatus.Processed;
        private const KitchenOrderItemProcessingStatus ServedStatus = KitchenOrderItemProcessingStatus.Served;

        /// <summary>
        /// kitchen-заказ взят в готовку — есть активные (не удалённые) блюда,
        /// хотя бы одно из которых в процессе приготовления,
        /// и хотя бы одно ещё не готово.
        /// </summary>
        public static bool IsInProgress(this IKitchenOrder order)
        {
            // Deleted items are ignored. An order with no active items is not in progress, because
            // Any over an empty sequence is false.
            return order.Items
                .Where(i => !i.Deleted)
                .Any(i => i.ProcessingStatus >= CookingStatus) &&
                   order.Items
                       .Where(i => !i.Deleted)
                       .Any(i => i.ProcessingStatus < PreparedStatus);
        }

        /// <summary>
        /// Все активные (не удалённые) блюда kitchen-заказа готовы или выданы,
        /// и хотя бы одно из них ещё не выдано.
        /// </summary>
        public static bool IsReady(this IKitchenOrder order)
        {
            // All over no active items is true, but the second Any is then false. So an order with
            // every item deleted is not ready, and neither is a fully served one.
            return order.Items
                .Where(i => !i.Deleted)
                .All(i => i.ProcessingStatus >= PreparedStatus) &&
                   order.Items
                       .Where(i => !i.Deleted)
                       .Any(i => i.ProcessingStatus < ServedStatus);
        }

        /// <summary>
        /// То же самое поверх плагинного <see cref="QueueOrderSummary"/>.
        /// </summary>
        public static bool IsInProgress(this QueueOrderSummary order)
        {
            // Same rule as the IKitchenOrder overload. A null KitchenOrder throws
            // NullReferenceException.
            return order.KitchenOrder.Items
                .Where(i => !i.Deleted)
                .Any(i => i.ProcessingStatus >= CookingStatus) &&
                   order.KitchenOrder.Items
                       .Where(i => !i.Deleted)
                       .Any(i => i.ProcessingStatus < PreparedStatus);
        }

        /// <inheritdoc cref="IsReady(IKitchenOrder)"/>
        public static bool IsReady(this QueueOrderSummary order)
        {
            return order.KitchenOrder.Items
                .Where(i => !i.Deleted)
                .All(i => i.ProcessingStatus >= PreparedStatus) &&
                   order.KitchenOrder.Items
                       .Where(i => !i.Deleted)
                       .Any(i => i.ProcessingStatus < ServedStatus);
        }
    }
}
