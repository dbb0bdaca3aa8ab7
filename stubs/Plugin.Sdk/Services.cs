// Stand-in for the services of the maker's plug-in SDK (Plugin.Sdk), which no registry serves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Orders;

namespace Plugin.Sdk.Services
{
    public sealed class GeneralConstantsService(string componentKey, int pluginLicenseModuleId, string releaseType)
        : IGeneralConstantsService
    {
        public string ReleaseType { get; } = releaseType;

        public int PluginLicenseModuleId { get; } = pluginLicenseModuleId;

        public string ComponentKey { get; } = componentKey;
    }

    /// <summary>External data of orders, kept in memory per order and key until it expires.</summary>
    public sealed class ExternalDataService : IExternalDataService
    {
        private readonly Dictionary<(Guid, string), (string Value, DateTime? Expires)> _data = new();

        public void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options)
        {
            var expiration = options?.ExpirationOptions?.CacheExpiration;
            lock (_data) _data[(order.Id, key)] = (value, DateTime.Now + expiration);
        }

        public string TryGetOrderExternalData(string key, IOrder order)
        {
            lock (_data)
            {
                return _data.TryGetValue((order.Id, key), out var entry) && !(entry.Expires <= DateTime.Now)
                    ? entry.Value
                    : null;
            }
        }
    }

    /// <summary>The configuration of type T, kept as JSON in a file; defaults while the file is missing.</summary>
    public class RemoteConfigurationService<T>(string path) where T : new()
    {
        private readonly Subject<T> _changed = new();
        private T _configuration;

        public IObservable<T> Changed => _changed.AsObservable();

        public T Get()
        {
            lock (_changed)
            {
                return _configuration ??= File.Exists(path)
                    ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path))
                    : new T();
            }
        }

        public void Save(T configuration)
        {
            lock (_changed)
            {
                _configuration = configuration;
                File.WriteAllText(path, JsonConvert.SerializeObject(configuration, Formatting.Indented));
            }

            _changed.OnNext(configuration);
        }
    }
}
