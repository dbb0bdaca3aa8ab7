using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.App.Services;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Serilog;
using TerminalService.Sdk;
using TerminalService.Sdk.Interfaces;

namespace Plugin.App;

/// <summary>
/// Плагин гостевого экрана и электронной очереди: его создаёт iikoFront.
/// </summary>
public sealed class GuestScreenPlugin : IFrontPlugin
{
    /// <summary>
    /// Компонент плагина в терминал-сервисе.
    /// </summary>
    public const string ComponentKey = "guest-screen-plugin";

    private const int PluginLicenseModuleId = 0;
#if DEBUG
    private const string ReleaseType = "dev";
#else
    private const string ReleaseType = "prod";
#endif

    private readonly IContainer _container;
    private readonly List<IEventsHandler> _handlers;

    public GuestScreenPlugin()
    {
        var operations = PluginContext.Operations;
        var configPath = Path.Combine(Path.GetDirectoryName(typeof(GuestScreenPlugin).Assembly.Location)!, "GuestScreenConfig.json");

        var builder = new ContainerBuilder();
        builder.RegisterInstance(operations).As<IOperationService>().ExternallyOwned();
        builder.RegisterInstance(PluginContext.Notifications).As<INotificationService>().ExternallyOwned();
        builder.RegisterInstance(new LoggerConfiguration().WriteTo.Console().CreateLogger()).As<ILogger>();
        builder.RegisterInstance(new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))))
            .As<IAppCache>();
        builder.RegisterInstance(new RemoteConfigurationService<GuestScreenConfig>(configPath));
        builder.RegisterInstance(new GeneralConstantsService(ComponentKey, PluginLicenseModuleId, ReleaseType))
            .As<IGeneralConstantsService>();
        builder.RegisterInstance(new TerminalServiceClient(operations.GetHostTerminal().Id, ComponentKey))
            .As<ITerminalService, IDeviceService>();
        builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
        builder.RegisterType<ViewService>().As<IViewService>().SingleInstance();
        builder.RegisterType<LoyaltyService>().As<ILoyaltyService>().SingleInstance();
        builder.RegisterType<EqContextService>().As<IEqContextService>().SingleInstance();
        builder.RegisterType<GsContextService>().As<IGsContextService>().SingleInstance();
        builder.RegisterType<GuestScreenConnectionViewModel>();
        builder.RegisterType<GuestScreenConfiguratorViewModel>();

        var handlerTypes = typeof(GuestScreenPlugin).Assembly.GetTypes()
            .Where(x => typeof(IEventsHandler).IsAssignableFrom(x) && x.IsDefined(typeof(PrecreationAttribute)))
            .ToArray();
        builder.RegisterTypes(handlerTypes).ExternallyOwned();

        _container = builder.Build();
        _handlers = handlerTypes.Select(x => (IEventsHandler)_container.Resolve(x)).ToList();
    }

    public void Dispose()
    {
        _handlers.ForEach(x => x.Dispose());
        _container.Dispose();
    }
}
