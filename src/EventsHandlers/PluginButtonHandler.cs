/*
 * Adds guest screen entries to the iiko plugins menu and opens the matching views when they are
 * pressed. Services are resolved from the Autofac lifetime scope passed to the constructor. The
 * configurator entry is added only when the release type is dev or test. Each registration
 * returned by AddButtonToPluginsMenu is kept in one CompositeDisposable, which Dispose releases.
 */
using System;
using System.Reactive.Disposables;
using JetBrains.Annotations;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using Autofac;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.EventsHandlers;

/// <summary>
/// Обработчик событий, связанных с нажатием кнопок в меню плагинов iiko.
/// </summary>
[Precreation]
[UsedImplicitly]
public sealed class PluginButtonHandler : IEventsHandler
{
    private readonly IOperationService _operations;
    private readonly IViewService _viewService;
    private readonly IDialogService _dialogService;
    private readonly ILogger _logger;
    private readonly ILifetimeScope _scope;
    private readonly CompositeDisposable _subscription = new();

    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="lifetimeScope">Скоуп разрешения зависимостей Autofac.</param>
    public PluginButtonHandler(ILifetimeScope lifetimeScope)
    {
        _operations = lifetimeScope.Resolve<IOperationService>();
        _viewService = lifetimeScope.Resolve<IViewService>();
        _dialogService = lifetimeScope.Resolve<IDialogService>();
        _logger = lifetimeScope.Resolve<ILogger>();
        _scope = lifetimeScope;
        // The release type decides whether the developer configurator button appears; any value
        // other than dev or test leaves only the connection button.
        if (_scope.Resolve<IGeneralConstantsService>().ReleaseType is "dev" or "test")
        {
            _operations.AddButtonToPluginsMenu("DEV | Конфигурация GuestScreen", OpenGuestScreenConfigurator)
                .DisposeWith(_subscription);
        }

        _operations.AddButtonToPluginsMenu("Гостевой экран. Подключение приложения", OpenGuestScreenConnection)
            .DisposeWith(_subscription);
    }

    /// <summary>
    /// The view manager and printer supplied by the menu are not used here, so the configurator
    /// opens without any permission check.
    /// </summary>
    private void OpenGuestScreenConfigurator((IViewManager viewManager, IReceiptPrinter receiptPrinter) arg)
    {
        try
        {
            _viewService.ShowGuestScreenConfigurator();
        }
        catch (Exception e)
        {
            // Exceptions from showing the view are logged and swallowed, so a failing view does
            // not propagate out of the menu button callback.
            _logger.Error(e, e.Message);
        }
    }

    private void OpenGuestScreenConnection((IViewManager viewManager, IReceiptPrinter receiptPrinter) arg)
    {
        try
        {
            // The connection view opens only if the view manager confirms administrator
            // permission. Otherwise the user gets a notification that an administrator PIN is
            // required, and no view is shown.
            if (arg.viewManager.CheckAdminPermission())
            {
                _viewService.ShowGuestScreenConnection();
            }
            else
            {
                _dialogService.ShowNotification("Ошибка", 
                    "Для конфигурации плагина необходимо использовать пин код пользователя с правами администратора.", 
                    "Назад");
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, e.Message);
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Disposing the container releases every menu button registration collected in the
        // constructor.
        _subscription.Dispose();
        GC.SuppressFinalize(this);
    }
}
