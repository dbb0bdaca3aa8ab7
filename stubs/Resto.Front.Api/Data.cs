// Stand-in for the iikoFront host API's data types (Resto.Front.Api.Data), with plain in-memory implementations.
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Common
{
    public interface ITerminal
    {
        Guid Id { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }

        ITerminal MainTerminal { get; }
    }

    public interface IRestaurant
    {
        Guid DepartmentId { get; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    public class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public ITerminal MainTerminal { get; set; }
    }

    public class Restaurant : IRestaurant
    {
        public Guid DepartmentId { get; set; } = Guid.NewGuid();
    }

    public class EntityChangedEventArgs<T>(T entity)
    {
        public T Entity { get; } = entity;
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient
    {
        Guid Id { get; }

        string Name { get; }
    }

    public class Client : IClient
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        string OriginName { get; }

        DateTime OpenTime { get; }

        DateTime? BillTime { get; }

        IReadOnlyList<Guid> CustomerIds { get; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public int Number { get; set; }

        public string OriginName { get; set; }

        public DateTime OpenTime { get; set; } = DateTime.Now;

        public DateTime? BillTime { get; set; }

        public IReadOnlyList<Guid> CustomerIds { get; set; } = [];
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public enum KitchenOrderItemProcessingStatus
    {
        Idle = 0,
        Processing1 = 1,
        Processing2 = 2,
        Processing3 = 3,
        Processing4 = 4,
        Processed = 5,
        Served = 6
    }

    public interface IKitchenOrder
    {
        Guid Id { get; }

        int Number { get; }

        Guid BaseOrderId { get; }

        IReadOnlyList<IKitchenOrderItem> Items { get; }
    }

    public interface IKitchenOrderItem
    {
        bool Deleted { get; }

        KitchenOrderItemProcessingStatus ProcessingStatus { get; }

        DateTime? Processing1BeginTime { get; }

        DateTime? Processing2BeginTime { get; }

        DateTime? Processing3BeginTime { get; }

        DateTime? Processing4BeginTime { get; }

        DateTime? EstimatedCookingBeginTime { get; }

        DateTime? ProcessingCompleteTime { get; }
    }

    public class KitchenOrder : IKitchenOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public int Number { get; set; }

        public Guid BaseOrderId { get; set; }

        public IReadOnlyList<IKitchenOrderItem> Items { get; set; } = [];
    }

    public class KitchenOrderItem : IKitchenOrderItem
    {
        public bool Deleted { get; set; }

        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }

        public DateTime? Processing1BeginTime { get; set; }

        public DateTime? Processing2BeginTime { get; set; }

        public DateTime? Processing3BeginTime { get; set; }

        public DateTime? Processing4BeginTime { get; set; }

        public DateTime? EstimatedCookingBeginTime { get; set; }

        public DateTime? ProcessingCompleteTime { get; set; }
    }
}
