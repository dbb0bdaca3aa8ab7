/*
 * Stores and reads a per-client tag string on an order through the external data service, keyed by
 * client id. AddClientTag writes the tag, GetClientTag reads it back under the same key, and
 * IsTagExists treats any non-null read as the tag being present.
 */
using System;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Plugin.Sdk.Extensions;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Хранение тега клиента во внешних данных заказа.
    /// Ключ <see cref="ClientTagKey"/> использует формат <c>ClientTag_{guid}</c>.
    /// </summary>
    public static class OrderClientTagsExtensions
    {
        public static void AddClientTag(this IOrder order, IExternalDataService externalDataService, string tag, Guid clientId)
        {
            // The tag is stored as non-public data in the memory-only cache with a three-hour
            // expiration, so a read after it expires finds nothing.
            externalDataService.SetOrderExternalData(
                ClientTagKey(clientId),
                tag,
                order,
                new ExternalDataCacheOptions
                {
                    IsPublic = false,
                    CacheType = CacheType.MemoryOnly,
                    ExpirationOptions = new CacheExpirationOptions
                    {
                        CacheExpiration = 3.Hours()
                    }
                });
        }
        
        public static string GetClientTag(this IOrder order, IExternalDataService externalDataService, Guid clientId)
        {
            return externalDataService.TryGetOrderExternalData(
                ClientTagKey(clientId),
                order);
        }
        
        public static bool IsTagExists(this IOrder order, IExternalDataService externalDataService, Guid clientId)
        {
            return order.GetClientTag(externalDataService, clientId) != null;
        }

        /// <summary>
        /// The key joins the fixed prefix with the Guid's default 36-character hyphenated form; add
        /// and read both go through this helper, so their keys always match.
        /// </summary>
        private static string ClientTagKey(Guid clientId)
            => $"ClientTag_{clientId}";
    }
}
