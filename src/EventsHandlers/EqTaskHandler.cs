/*
 * Listens for terminal-service tasks whose method is update_eq_context and answers each by calling
 * ForceNotify on the electronic queue context service, then completing the task with the current
 * dynamic context as its result. The subscription is made once in the constructor, so tasks are
 * handled from the moment the handler is created. Any exception during handling is logged without
 * Sentry and reported back by completing the same task with Error status and the exception
 * message.
 */
using System;
using JetBrains.Annotations;
using Plugin.App.Services;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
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
public sealed class EqTaskHandler : IEventsHandler
{
    private const string UpdateEqContextMethod = "update_eq_context";
    
    private readonly ITerminalService _terminalService;
    private readonly IEqContextService _contextService;
    private readonly ILogger _logger;

    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="terminalService">Сервис терминалов.</param>
    /// <param name="contextService">Сервис контекстов электронной очереди.</param>
    /// <param name="logger">Логгер.</param>
    public EqTaskHandler(
        ITerminalService terminalService,
        IEqContextService contextService,
        ILogger logger)
    {
        _terminalService = terminalService;
        _contextService = contextService;
        _logger = logger;
        // Only tasks created with exactly this method name reach OnUpdateContext; tasks with any
        // other method are not delivered to this handler.
        _terminalService.SubscribeTaskCreated<object>(UpdateEqContextMethod, OnUpdateContext);
    }

    private void OnUpdateContext(TerminalTask<object> task)
    {
        try
        {
            _logger.Information(
                "Контекст электронной очереди будет переотправлен, т.к. была получена задача {TaskName}",
                task.Method);
            _contextService.ForceNotify();
            // The result is read after ForceNotify, so the task returns the context as it stands
            // once that call has finished.
            _terminalService.TaskCompleteAsync(task.Id, TerminalTaskStatus.Complete, _contextService.DynamicContext);
        }
        catch (Exception e)
        {
            SendTaskFailedWithLog(task.Id, task.Method, e.Message);
        }
    }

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
