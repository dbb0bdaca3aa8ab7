/*
 * Supplies loyalty data for the guest screen through operations of an external plugin service,
 * both pulled on demand and pushed by that service. ResolveLoyaltyTag fetches a client's raw tags,
 * caches them per client for one hour, and picks the active configured tag with the lowest sort
 * order. GetLoyaltyContext pulls data for an order, and the UpdateContext operation registered in
 * the constructor receives pushed data that is republished on LoyaltyChanged. Both paths apply the
 * same enabled check and overlay UI texts from the remote configuration. Dispose releases the
 * pushed-operation registration.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using LazyCache;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.App.Models.GuestScreen;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Extensions.Operations;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;
// ReSharper disable TemplateIsNotCompileTimeConstantProblem

namespace Plugin.App.Services
{
    public sealed class LoyaltyService : ILoyaltyService, IDisposable
    {
        /// <summary>
        /// All three operations are called or registered under this service name, so the external
        /// side must use the same service and operation names.
        /// </summary>
        private const string OperationServiceName = "GuestScreenLoyalty";

        private const string GetLoyaltyDataOperationName = "GetLoyaltyData";
        private const string UpdateContextOperationName = "UpdateContext";
        private const string GetClientTagsOperationName = "GetClientTags";

        /// <summary>
        /// The client Guid is appended to this prefix, which gives each client its own cache entry.
        /// </summary>
        private const string RawTagsCacheKeyPrefix = "eq-raw-client-tags:";
        private static readonly TimeSpan RawTagsCacheTtl = 1.Hours();

        private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
        private readonly IGeneralConstantsService _generalConstantsService;
        private readonly IOperationService _operationService;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;
        
        /// <summary>
        /// Carries pushed loyalty data; AsObservable exposes only subscription, so outside code
        /// cannot call OnNext.
        /// </summary>
        private readonly ISubject<LoyaltyData> _loyaltyChanged = new Subject<LoyaltyData>();
        public IObservable<LoyaltyData> LoyaltyChanged => _loyaltyChanged.AsObservable();

        /// <summary>
        /// Registration handle for UpdateContext, released in Dispose.
        /// </summary>
        private IDisposable _updateContextDisposable;

        public LoyaltyService(
            RemoteConfigurationService<GuestScreenConfig> configurationService,
            IGeneralConstantsService generalConstantsService,
            IOperationService operationService,
            IAppCache appCache,
            ILogger logger)
        {
            _configurationService = configurationService;
            _generalConstantsService = generalConstantsService;
            _operationService = operationService;
            _appCache = appCache;
            _logger = logger;
            
            // Registering in the constructor means the external side can push updates as soon as
            // the service exists.
            RegisterUpdateLoyaltyOperation();
        }

        public string ResolveLoyaltyTag(Guid clientId)
        {
            // An empty client id returns null with no external call and no cache entry.
            if (clientId == Guid.Empty)
            {
                return null;
            }

            var rawTags = GetOrFetchRawClientTags(clientId);

            return IntersectWithConfigTags(rawTags, clientId);
        }

        private string[] GetOrFetchRawClientTags(Guid clientId)
        {
            var cacheKey = RawTagsCacheKeyPrefix + clientId;

            var cachedTags = _appCache.Get<string[]>(cacheKey);
            // A cached empty array also counts as a hit, so a client without tags is not queried
            // again until the hour passes.
            if (cachedTags != null)
            {
                _logger.Debug("EQ raw tags cache hit for client {ClientId}, count={Count}", clientId, cachedTags.Length);
                return cachedTags;
            }

            // If the operation is not registered, an empty array is returned without caching it,
            // so the next call checks registration again.
            if (!_operationService.IsOperationRegistered(
                    _generalConstantsService.PluginLicenseModuleId,
                    OperationServiceName,
                    GetClientTagsOperationName,
                    true))
            {
                _logger.Information("GetClientTags не зарегистрирован — сырые теги для клиента {ClientId} не запрошены и не закешированы", clientId);
                return Array.Empty<string>();
            }

            // A null reply becomes an empty array before caching, which keeps the non-null
            // cache-hit check valid.
            var rawTags = _operationService.CallExternalOperation<Guid, string[]>(
                _generalConstantsService.PluginLicenseModuleId,
                OperationServiceName,
                GetClientTagsOperationName,
                clientId,
                _logger) ?? Array.Empty<string>();

            // The entry expires at a fixed point one hour after it is added.
            _appCache.Add(cacheKey, rawTags, DateTimeOffset.Now.Add(RawTagsCacheTtl));

            _logger.Information("EQ raw tags cached for client {ClientId}: count={Count}, tags={@Tags}, ttl={Ttl}",
                clientId, rawTags.Length, rawTags, RawTagsCacheTtl);

            return rawTags;
        }

        private string IntersectWithConfigTags(string[] rawTags, Guid clientId)
        {
            // A null Loyalty section becomes a null tag set here and is handled as an empty
            // configuration below.
            var configTags = _configurationService.Get().ElectronicQueue.Loyalty?.Tags;

            if (configTags == null || configTags.Count < 1)
            {
                _logger.Information("EQ loyaltyTag=null для клиента {ClientId}: в конфиге ElectronicQueue.Loyalty.Tags пусто (rawTags={@RawTags})", clientId, rawTags);
                return null;
            }

            // At least one active configured tag is required before the guest's tags are examined.
            if (!configTags.Any(x => x.Value != null && x.Value.Active))
            {
                _logger.Information("EQ loyaltyTag=null для клиента {ClientId}: нет active Tags в конфиге (keys={@ConfigKeys}, rawTags={@RawTags})",
                    clientId, configTags.Keys, rawTags);
                return null;
            }

            if (rawTags == null || rawTags.Length < 1)
            {
                _logger.Information("EQ loyaltyTag=null для клиента {ClientId}: сырых тегов гостя нет (config active keys={@ConfigKeys})",
                    clientId, configTags.Where(x => x.Value.Active).Select(x => x.Key));
                return null;
            }

            // Matching uses exact, case-sensitive string equality. Example: config VIP (active,
            // order 2), Gold (active, order 1), Silver (inactive) with raw tags [Silver, VIP,
            // Gold] gives Gold, because Silver is inactive and Gold sorts before VIP.
            var loyaltyTag = configTags
                .Where(x => x.Value.Active && rawTags.Contains(x.Key))
                .OrderBy(x => x.Value.SortOrder)
                .Select(x => x.Key)
                .FirstOrDefault();

            // Also rejects a matching key that is blank.
            if (string.IsNullOrWhiteSpace(loyaltyTag))
            {
                _logger.Information("EQ loyaltyTag=null для клиента {ClientId}: нет пересечения rawTags={@RawTags} с active config keys={@ConfigKeys}",
                    clientId, rawTags, configTags.Where(x => x.Value.Active).Select(x => x.Key));
                return null;
            }

            _logger.Information("EQ loyaltyTag={Tag} для клиента {ClientId} (rawTags={@RawTags})", loyaltyTag, clientId, rawTags);

            return loyaltyTag;
        }

        public LoyaltyData GetLoyaltyContext(Guid orderId)
        {
            var configuration = _configurationService.Get();

            // When loyalty is disabled, the caller gets an empty LoyaltyData with only the
            // configured promotions, and no external call is made.
            if (!CheckLoyaltyEnabled(out var noLoyaltyData, configuration))
            {
                return noLoyaltyData;
            }

            var loyaltyData = GetLoyaltyData(orderId);

            // Configured UI texts overwrite these fields in the external reply, and a null reply
            // is replaced with a new object first.
            SetLoyaltyConstants(ref loyaltyData, configuration.UiConstants);

            return loyaltyData;
        }

        /// <summary>
        /// Handles pushed UpdateContext calls and uses only the loyaltyData element of the tuple;
        /// it returns the disabled-state LoyaltyData or the string OK to the caller.
        /// </summary>
        private object UpdateLoyaltyContext((LoyaltyData loyaltyData, string token, int khId, Guid intranetClientGuid) tuple)
        {
            var configuration = _configurationService.Get();
            
            if (!CheckLoyaltyEnabled(out var noLoyaltyData, configuration))
            {
                return noLoyaltyData;
            }
            
            // Passing the tuple field by ref lets a null loyaltyData be replaced in this local
            // tuple copy before it is published.
            SetLoyaltyConstants(ref tuple.loyaltyData, configuration.UiConstants);
            
            // Subject.OnNext runs subscribers synchronously on the thread handling the external
            // call.
            _loyaltyChanged.OnNext(tuple.loyaltyData);

            return "OK";
        }

        /// <summary>
        /// Creates a fresh LoyaltyData on every call, but callers use it only when false is
        /// returned.
        /// </summary>
        private bool CheckLoyaltyEnabled(out LoyaltyData noLoyaltyData, GuestScreenConfig configuration)
        {
            noLoyaltyData = new LoyaltyData();

            if (!configuration.LoyaltySettings.LoyaltyEnabled)
            {
                noLoyaltyData.Promotions = configuration.UiConstants.Promotions;
                return false;
            }

            return true;
        }

        private void SetLoyaltyConstants(ref LoyaltyData loyaltyData, UiConstants uiConstants)
        {
            if (loyaltyData == null)
            {
                loyaltyData = new LoyaltyData();
            }

            loyaltyData.AnonymousGreetingText = uiConstants.AnonymousGreetingText;
            loyaltyData.AnonymousQrData = uiConstants.AnonymousQrData;
            loyaltyData.AnonymousLoyaltyText = uiConstants.AnonymousLoyaltyText;
            loyaltyData.ClientGreetingMessage = uiConstants.ClientGreetingMessage;
            loyaltyData.Promotions = uiConstants.Promotions;
        }

        private LoyaltyData GetLoyaltyData(Guid orderId)
        {
            var guestData = _operationService.CallExternalOperation<Guid, LoyaltyData>(
                _generalConstantsService.PluginLicenseModuleId,
                OperationServiceName,
                GetLoyaltyDataOperationName,
                orderId,
                _logger);

            return guestData;
        }

        private void RegisterUpdateLoyaltyOperation()
        {
            _updateContextDisposable = _operationService
                .RegisterExternalOperation<LoyaltyData,
                    object>(OperationServiceName,
                        UpdateContextOperationName,
                        UpdateLoyaltyContext,
                        _logger);
        }

        public void Dispose()
        {
            _updateContextDisposable?.Dispose();
        }
    }
}
