/*
 * Serves two terminal-service tasks for the guest screen: a subscribe task that records or
 * refreshes the sending app's connection in the remote guest screen configuration, and a request
 * that returns the displays attached to this machine. Both handlers are subscribed in the
 * constructor. Each catches any exception, logs it without Sentry and completes the task with
 * Error status and the message. On subscribe, the configuration is saved before the task is
 * completed, and only after that is the context pushed to the subscribing terminal and component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using JetBrains.Annotations;
using Plugin.App.Models.Config;
using Plugin.App.Models.Tasks;
using Plugin.App.Services;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;

namespace Plugin.App.EventsHandlers;

/// <summary>
/// Обработчик задач от терминал-сервиса.
/// Создается при создании скоупа разрешения зависимостей.
/// </summary>
[Precreation]
[UsedImplicitly]
public sealed class GsTaskHandler : IEventsHandler
{
    private const string TaskAppSubscribeMethod = "guest_screen_subscribe";
    private const string TaskGetScreensInfo = "get_screens_info";
    
    private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
    private readonly IOperationService _operationService;
    private readonly ITerminalService _terminalService;
    private readonly IGsContextService _contextService;
    private readonly ILogger _logger;

    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="configurationService">Сервис конфигурации.</param>
    /// <param name="operationService">Сервис операций.</param>
    /// <param name="terminalService">Сервис терминалов.</param>
    /// <param name="contextService">Сервис контекста гостевого экрана.</param>
    /// <param name="logger">Логгер.</param>
    public GsTaskHandler(
        RemoteConfigurationService<GuestScreenConfig> configurationService,
        IOperationService operationService,
        ITerminalService terminalService,
        IGsContextService contextService,
        ILogger logger)
    {
        _configurationService = configurationService;
        _operationService = operationService;
        _terminalService = terminalService;
        _contextService = contextService;
        _logger = logger;
        _terminalService.SubscribeTaskCreated<AppSubscribePayload>(TaskAppSubscribeMethod, OnAppSubscribe);
        // Subscribe payloads are deserialized as AppSubscribePayload, while the screens handler
        // never reads its payload, so object is enough there.
        _terminalService.SubscribeTaskCreated<object>(TaskGetScreensInfo, OnGetScreensInfo);
    }
    
    private void OnGetScreensInfo(TerminalTask<object> task)
    {
        try
        {
            var screens = Screen.AllScreens;
            // The list is sent back as the task result; the StringBuilder renders the same data as
            // readable text only for the debug log.
            var screensInfo = new List<ScreenInfo>();
            var sb = new StringBuilder();
            sb.AppendLine()
                .AppendLine($"Найдено экранов: {screens.Length}");
            sb.AppendLine();
            foreach (var screen in screens)
            {
                var location = GetScreenLocation(screen);
                var screenInfo = new ScreenInfo
                {
                    DeviceName = screen.DeviceName,
                    Primary = screen.Primary,
                    Resolution = $"{screen.Bounds.Width}x{screen.Bounds.Height}",
                    Position = $"X={screen.Bounds.Left}, Y={screen.Bounds.Top}",
                    Location = location
                };
                screensInfo.Add(screenInfo);
                sb.AppendLine("[Экран] " + screenInfo.DeviceName);
                sb.AppendLine($"  Primary: {screenInfo.Primary}");
                sb.AppendLine("  Resolution: " + screenInfo.Resolution);
                sb.AppendLine("  Position: " + screenInfo.Position);
                sb.AppendLine("  Расположение: " + screenInfo.Location);
                sb.AppendLine();
            }
            _logger.Debug(sb.ToString());
            _terminalService.TaskCompleteAsync(task.Id, TerminalTaskStatus.Complete, screensInfo);
        }
        catch (Exception e)
        {
            SendTaskFailedWithLog(task.Id, task.Method, e.Message);
        }
    }

    /// <summary>
    /// Classifies a screen by its left edge relative to the primary screen, whose origin is X=0 in
    /// Windows screen coordinates. A secondary screen with Bounds.Left = -1920 reports left of the
    /// primary, one at 1920 reports right, and a non-primary screen with Left exactly 0, such as
    /// one placed above or below, falls through to additional screen.
    /// </summary>
    private string GetScreenLocation(Screen screen)
    {
        if (screen.Primary)
        {
            return "Основной экран";
        }
        if (screen.Bounds.Left < 0)
        {
            return "Слева от основного";
        }
        if (screen.Bounds.Left > 0)
        {
            return "Справа от основного";
        }
        return "Дополнительный экран";
    }
    
    private void OnAppSubscribe(TerminalTask<AppSubscribePayload> task)
    {
        try
        {
            var config = _configurationService.Get();
            // With no payload or an empty terminal id there is no key for a connection, so the
            // method returns after a warning and nothing is saved or sent.
            if (task.Payload is null || task.Payload.TerminalId == Guid.Empty)
            {
                _logger.WithoutSentry().Warning(
                    "Подписка не была создана т.к. пейлоад задачи содержал неверные данные");
                return;
            }

            // A connection is identified by the pair of terminal id and component key. The same
            // terminal subscribing with another component key therefore gets its own entry instead
            // of replacing the existing one.
            var currConnection = config.AppSettings.Connections
                .FirstOrDefault(x => x.TerminalId == task.Payload.TerminalId
                                     && x.ComponentKey == task.Payload.ComponentKey);
            if (currConnection is not null)
            {
                // The existing entry is changed in place on the config object, which is why saving
                // that same object below persists the update.
                currConnection.DeviceName = task.Payload.DeviceName;
                currConnection.LastOnline = DateTime.UtcNow;
                currConnection.Disconnected = false;
                _logger.Information($"Устройство {task.Payload.DeviceName} успешно переподключено");
                _operationService.AddNotificationMessage($"Устройство {task.Payload.DeviceName} успешно переподключено");
            }
            else
            {
                config.AppSettings.Connections.Add(new AppConnection
                    {
                        TerminalId = task.Payload.TerminalId,
                        ComponentKey = task.Payload.ComponentKey,
                        DeviceName = task.Payload.DeviceName,
                        Disconnected = false,
                        LastOnline = DateTime.UtcNow
                    }
                );
                _logger.Information($"Устройство {task.Payload.DeviceName} успешно подключено");
                _operationService.AddNotificationMessage($"Устройство {task.Payload.DeviceName} успешно подключено");
            }

            // Saving first keeps the connection persisted even if completing the task or sending
            // the context afterwards throws.
            _configurationService.Save(config);
            _logger.Debug("Контекст будет отправлен на терминал {Ids} т.к. была получена задача подписки",
                task.Payload.TerminalId);
            // The task result carries the current guest screen context. SendContext then targets
            // only the terminal and component that subscribed.
            _terminalService.TaskCompleteAsync(task.Id, TerminalTaskStatus.Complete, _contextService.GuestScreenContext);
            _contextService.SendContext(task.Payload.TerminalId, task.Payload.ComponentKey);
        }
        catch (Exception e)
        {
            SendTaskFailedWithLog(task.Id, task.Method, e.Message);
        }
    }

    /// <summary>
    /// Shared failure path: logs without Sentry, then completes the task with Error status and the
    /// exception message as its result.
    /// </summary>
    private void SendTaskFailedWithLog(Guid taskId, string taskName, string errorMessage)
    {
        _logger.WithoutSentry().Error("task {TaskName}, error message: {Message}", taskName, errorMessage);
        _terminalService.TaskCompleteAsync(taskId, TerminalTaskStatus.Error, errorMessage);
    }
    
    /// <inheritdoc />
    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
