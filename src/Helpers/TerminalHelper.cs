/*
 * Reports whether this host terminal is the main terminal of its group by comparing their ids. The
 * result is cached under a fixed key for ten minutes, so a change of main terminal is seen only
 * after the entry expires.
 */
using LazyCache;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;

namespace Plugin.App.Helpers
{
    public static class TerminalHelper
    {
        public static bool IsMainTerminal(IOperationService operationService, IAppCache appCache)
        {
            return appCache.GetOrAdd(nameof(IsMainTerminal),
                entry =>
                {
                    entry.AbsoluteExpirationRelativeToNow = 10.Minutes();
                    if (operationService.GetHostTerminal().Id !=
                        operationService.GetHostTerminalsGroup().MainTerminal.Id)
                    {
                        return false;
                    }

                    return true;
                });
        }
    }
}
