// Stand-in for the external-operation extensions of the maker's plug-in SDK (Plugin.Sdk): JSON in and out
// over the host's table of external operations.
using System;
using Newtonsoft.Json;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Sdk.Extensions.Operations
{
    public static class OperationExtensions
    {
        public static IDisposable RegisterExternalOperation<TRequest, TResponse>(
            this IOperationService operationService,
            string serviceName,
            string operationName,
            Func<(TRequest data, string token, int khId, Guid intranetClientGuid), TResponse> handler,
            ILogger logger)
        {
            logger.Debug("External operation {Service}/{Operation} registered", serviceName, operationName);
            return operationService.AddExternalOperation(serviceName, operationName,
                json => JsonConvert.SerializeObject(handler((JsonConvert.DeserializeObject<TRequest>(json), null, 0, Guid.Empty))));
        }

        public static TResponse CallExternalOperation<TRequest, TResponse>(
            this IOperationService operationService,
            int moduleId,
            string serviceName,
            string operationName,
            TRequest request,
            ILogger logger)
        {
            var handler = operationService.TryGetExternalOperation(serviceName, operationName);
            if (handler is null)
            {
                logger.Warning("External operation {Service}/{Operation} is not registered", serviceName, operationName);
                return default;
            }

            return JsonConvert.DeserializeObject<TResponse>(handler(JsonConvert.SerializeObject(request)));
        }

        public static bool IsOperationRegistered(
            this IOperationService operationService,
            int moduleId,
            string serviceName,
            string operationName,
            bool refresh)
            => operationService.TryGetExternalOperation(serviceName, operationName) != null;
    }
}
