using System;
using Plugin.App.Models.GuestScreen;

namespace Plugin.App.Services;

/// <summary>
/// Сервис контекста гостевого экрана.
/// </summary>
public interface IGsContextService
{
    GuestScreenContext GuestScreenContext { get; }

    void SendContext(Guid terminalId, string componentKey);
}
