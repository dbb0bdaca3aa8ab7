using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using JetBrains.Annotations;
using LazyCache;
using Plugin.App.Helpers;
using Plugin.App.Models.ElectronicQueue;
using Plugin.App.Services;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Serilog;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;

namespace Plugin.App.EventsHandlers;

/// <summary>
/// Публикатор контекстов электронной очереди в приложение электронной очереди.
/// </summary>
[Precreation]
[UsedImplicitly]
public sealed class EqContextPublisher : IEventsHandler
{
    /// <summary>
    /// Имя компонента-получателя, к которому нужно направить контексты.
    /// </summary>
    private const string TargetComponentName = "electronic-queue-app";

    /// <summary>
    /// Фильтр терминалов для отправки контекста в приложение электронной очереди на устройствах,
    /// у которых атрибут Subscription.ElectronicQueue.TerminalGroup.Id совпадает с группой терминалов хоста.
    /// </summary>
    private readonly TerminalFilter _terminalGroupFilter;

    /// <summary>
    /// Фильтр терминалов для отправки контекста в приложение электронной очереди на устройствах,
    /// у которых атрибут Subscription.ElectronicQueue.Restaurant.Id совпадает с отделением ресторана хоста.
    /// </summary>
    private readonly TerminalFilter _restaurantFilter;

    /// <summary>
    /// Тело задачи на обновление контекста в электронной очереди.
    /// </summary>
    private readonly TerminalTaskBody<object> _templateTaskBody;

    /// <summary>
    /// Сервис операций.
    /// </summary>
    private readonly IOperationService _operationService;
    
    /// <summary>
    /// Сервис контекстов электронной очереди.
    /// </summary>
    private readonly IEqContextService _eqContextService;
    
    /// <summary>
    /// Сервис терминалов.
    /// </summary>
    private readonly ITerminalService _terminalService;

    /// <summary>
    /// Кэш.
    /// </summary>
    private readonly IAppCache _appCache;

    /// <summary>
    /// Логгер.
    /// </summary>
    private readonly ILogger _logger;
    
    /// <summary>
    /// Контейнер подписок.
    /// </summary>
    private readonly CompositeDisposable _disposables = [];
    
    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="operationService">Сервис операций.</param>
    /// <param name="eqContextService">Сервис контекстов электронной очереди.</param>
    /// <param name="terminalService">Сервис терминалов.</param>
    /// <param name="appCache">Кэш для получения информации о групе терминалов.</param>
    /// <param name="logger">Логгер.</param>
    public EqContextPublisher(
        IOperationService operationService,
        IEqContextService eqContextService,
        ITerminalService terminalService,
        IAppCache appCache,
        ILogger logger)
    {
        _operationService = operationService;
        _eqContextService = eqContextService;
        _terminalService = terminalService;
        _appCache = appCache;
        _logger = logger;
        // Both filters take the host's terminal group and restaurant once, at construction, as
        // strings. If either changes later, the filters are not rebuilt.
        _terminalGroupFilter = new TerminalFilter
        {
            Attributes = new Dictionary<string, string>
            {
                { "Subscription.ElectronicQueue.TerminalGroup.Id", operationService.GetHostTerminalsGroup().Id.ToString() }
            }
        };
        _restaurantFilter = new TerminalFilter
        {
            Attributes = new Dictionary<string, string>
            {
                { "Subscription.ElectronicQueue.Restaurant.Id", operationService.GetHostRestaurant().DepartmentId.ToString() }
            }
        };
        // One task body is shared by every publish. Only its Payload changes from call to call;
        // Method and RelativeExpiration stay fixed.
        _templateTaskBody = new TerminalTaskBody<object>
        {
            Method = "eq_update_context",
            RelativeExpiration = 60
        };

        // Subscribing comes before the direct call, and the direct call sends the current context
        // at startup instead of waiting for the first change.
        eqContextService.DynamicContextChanged.Subscribe(PublishContext).DisposeWith(_disposables);
        PublishContext(eqContextService.DynamicContext);
    }

    /// <summary>
    /// Публикует контекст электронной очереди в приложение электронной очереди на терминалах.
    /// </summary>
    /// <param name="context">Контекст электронной очереди.</param>
    private void PublishContext(ElectronicQueueDynamicContext context)
    {
        // This is logged before the main-terminal check, so it appears on every terminal,
        // including those that then return without sending.
        _logger.Information("[{ServiceName}] Сработало событие изменения контекста электронной очереди.", nameof(EqContextPublisher));

        // Terminals that TerminalHelper does not report as main return here, so a change is sent
        // only from the main terminal.
        if (!TerminalHelper.IsMainTerminal(_operationService, _appCache))
        {
            return;
        }

        // Both sends below carry this same body and therefore the same context.
        _templateTaskBody.Payload = context;
        // The returned tasks are not awaited. PublishContext returns without waiting for either
        // send, and their exceptions are not caught here.
        _terminalService.BulkCreateTaskAsync(TargetComponentName, _terminalGroupFilter, [ _templateTaskBody ]);
        // Each filter has its own call, so devices subscribed by restaurant are reached as well as
        // those subscribed by terminal group.
        _terminalService.BulkCreateTaskAsync(TargetComponentName, _restaurantFilter, [ _templateTaskBody ]);
    }
    
    /// <inheritdoc/>
    public void Dispose()
    {
        // Ending the subscription stops further publishes. GuestScreenPlugin calls this itself
        // because handlers are registered as externally owned.
        _disposables.Dispose();
    }
}
