// Stand-in for the maker's plug-in SDK (Plugin.Sdk), which no registry serves: only the members that the plug-in calls.
using System;
using Newtonsoft.Json;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.Sdk.Attributes
{
    /// <summary>The events handler is created when the plug-in starts.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}

namespace Plugin.Sdk.Interfaces
{
    public interface IEventsHandler : IDisposable
    {
    }

    public interface IGeneralConstantsService
    {
        string ReleaseType { get; }

        int PluginLicenseModuleId { get; }

        string ComponentKey { get; }
    }

    public interface IExternalDataService
    {
        void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options);

        string TryGetOrderExternalData(string key, IOrder order);
    }
}

namespace Plugin.Sdk.Models.CacheOptions
{
    public enum CacheType
    {
        MemoryOnly
    }

    public class CacheExpirationOptions
    {
        public TimeSpan? CacheExpiration { get; set; }
    }

    public class ExternalDataCacheOptions
    {
        public bool IsPublic { get; set; }

        public CacheType CacheType { get; set; }

        public CacheExpirationOptions ExpirationOptions { get; set; }
    }
}

namespace Plugin.Sdk.Extensions
{
    public static class CommonExtensions
    {
        public static TimeSpan Hours(this int value) => TimeSpan.FromHours(value);

        public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);

        public static TimeSpan Milliseconds(this int value) => TimeSpan.FromMilliseconds(value);

        public static string ToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);

        /// <summary>The logger whose events are not sent to Sentry: Sentry is not rebuilt, so it is the same logger.</summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger;
    }
}
