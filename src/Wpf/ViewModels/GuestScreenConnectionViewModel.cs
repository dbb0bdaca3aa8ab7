/*
 * Shows the configured app connections and a QR code built from this device's guid string.
 * Connections is the same list object as the configuration's AppSettings.Connections. The guid is
 * read once at construction, but each read of QrCode generates a new image.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Plugin.App.Helpers;
using Plugin.App.Models.Config;
using Plugin.Sdk.Services;
using ReactiveUI;
using TerminalService.Sdk.Interfaces;

namespace Plugin.App.Wpf.ViewModels;

/// <summary>
/// Подключение приложения гостевого экрана: подключенные приложения и QR-код этого устройства.
/// </summary>
public class GuestScreenConnectionViewModel : ReactiveObject
{
    public GuestScreenConnectionViewModel(
        RemoteConfigurationService<GuestScreenConfig> configurationService,
        IDeviceService deviceService)
    {
        Connections = configurationService.Get().AppSettings.Connections;
        _deviceGuid = deviceService.TryGetDeviceGuid().ToString();
    }

    private readonly string _deviceGuid;

    public List<AppConnection> Connections { get; }

    public BitmapImage QrCode => QrCodeHelper.GenerateQrCode(_deviceGuid);
}
