/*
 * Checks helper extensions used by the plug-in. Kitchen orders and queue summaries must report
 * progress and readiness by the same rule. The SHA-256 helper must give uppercase hex and reject
 * null. A client tag written into an order's external data must be readable for that client only.
 */
using System;
using System.Linq;
using Plugin.App.Extensions;
using Plugin.App.Models.ElectronicQueue;
using Plugin.Sdk.Services;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Xunit;
using Status = Resto.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus;

namespace Plugin.App.Tests;

public class ExtensionsTests
{
    /// <summary>
    /// Each row gives item statuses, per-item deleted flags, and the expected in-progress and ready
    /// results. In the last row the Idle item is deleted, so only the Processed item counts and the
    /// order is ready.
    /// </summary>
    [Theory]
    [InlineData(new[] { Status.Processing1, Status.Idle }, new[] { false, false }, true, false)]
    [InlineData(new[] { Status.Processing2, Status.Processed }, new[] { false, false }, true, false)]
    [InlineData(new[] { Status.Processed, Status.Served }, new[] { false, false }, false, true)]
    [InlineData(new[] { Status.Served, Status.Served }, new[] { false, false }, false, false)]
    [InlineData(new[] { Status.Idle, Status.Idle }, new[] { false, false }, false, false)]
    [InlineData(new[] { Status.Processed, Status.Idle }, new[] { false, true }, false, true)]
    public void KitchenOrderStatusFollowsActiveItems(Status[] statuses, bool[] deleted, bool inProgress, bool ready)
    {
        var order = new KitchenOrder
        {
            Items = statuses.Select((s, i) => new KitchenOrderItem { ProcessingStatus = s, Deleted = deleted[i] }).ToList()
        };
        // The summary is built from the same statuses and flags, so both sets of overloads must
        // agree on every row.
        var summary = new QueueOrderSummary
        {
            KitchenOrder = new SimplifiedKitchenOrder
            {
                Items = statuses.Select((s, i) => new SimplifiedKitchenOrderItem { ProcessingStatus = s, Deleted = deleted[i] }).ToList()
            }
        };

        Assert.Equal((inProgress, ready), (order.IsInProgress(), order.IsReady()));
        Assert.Equal((inProgress, ready), (summary.IsInProgress(), summary.IsReady()));
    }

    [Fact]
    public void Sha256HashIsUpperCaseHexAndNullThrows()
    {
        // The expected digest is 64 uppercase hexadecimal characters, two per byte of the 32-byte
        // hash.
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", "abc".ToSha256Hash());
        Assert.Throws<ArgumentNullException>(() => ((string)null).ToSha256Hash());
    }

    [Fact]
    public void ClientTagIsStoredPerClientInOrderData()
    {
        var externalData = new ExternalDataService();
        var order = new Order();
        var client = Guid.NewGuid();

        order.AddClientTag(externalData, "VIP", client);

        Assert.Equal("VIP", order.GetClientTag(externalData, client));
        Assert.True(order.IsTagExists(externalData, client));
        // A different client id finds no tag, so tags are kept per client and not per order alone.
        Assert.False(order.IsTagExists(externalData, Guid.NewGuid()));
    }
}
