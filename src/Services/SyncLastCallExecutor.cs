/*
 * Runs actions one at a time on a background thread and merges calls that arrive while one is
 * running, keeping only the newest. The first call starts a thread. While that thread is busy,
 * each new call overwrites a single pending slot. After each action the thread either takes the
 * pending call or stops. Example: A runs, then B and C arrive; B is discarded, and C runs after A.
 */
using System;
using System.Threading;
using Serilog;

namespace Plugin.App.Services
{
    public class SyncLastCallExecutor
    {
        private readonly ILogger _logger;
        private readonly string _executorName;

        private bool _isRunning;
        private Action _lastPendingCall;
        private string _lastPendingContext;
        private readonly object _lock = new object();

        public SyncLastCallExecutor(ILogger logger, string executorName = "Executor")
        {
            _logger = logger;
            _executorName = executorName ?? "Executor";
        }

        public void Execute(Action action, string context)
        {
            if (action == null)
            {
                return;
            }

            context ??= string.Empty;
            
            _logger.Debug("[{Name}] Новый вызов: {Context}", _executorName, context);
            
            lock (_lock)
            {
                // While busy, the newest call replaces any earlier pending one, so intermediate
                // calls never run.
                if (_isRunning)
                {
                    _lastPendingCall = action;
                    _lastPendingContext = context;
                    _logger.Debug("[{Name}] Выполнение занято, сохранили как последний: {Context}", _executorName, context);
                    return;
                }
                
                // The flag is set under the lock before the thread starts, so concurrent callers
                // already see the executor as busy.
                _isRunning = true;
            }
            
            var thread = new Thread(() =>
            {
                var currentAction = action;
                var currentContext = context;

                while (true)
                {
                    _logger.Debug("[{Name}] Начало выполнения: {Context}", _executorName, currentContext);

                    try
                    {
                        currentAction();
                        _logger.Debug("[{Name}] Завершено выполнение: {Context}", _executorName, currentContext);
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and swallowed, so the loop still goes on to any
                        // pending call.
                        _logger.Error(e,
                            "[{Name}] Ошибка при выполнении '{Context}': {Message}",
                            _executorName,
                            currentContext,
                            e.Message);
                    }
                    
                    // Checking the pending slot and clearing _isRunning happen under the same
                    // lock, so a call arriving at that moment is either picked up here or starts a
                    // new thread.
                    lock (_lock)
                    {
                        if (_lastPendingCall == null)
                        {
                            _isRunning = false;
                            _logger.Debug("[{Name}] Отложенных вызовов нет — завершаем выполнение", _executorName);
                            break;
                        }

                        currentAction = _lastPendingCall;
                        currentContext = _lastPendingContext ?? string.Empty;
                        _lastPendingCall = null;
                        _lastPendingContext = null;

                        _logger.Debug("[{Name}] Переключаемся на отложенный вызов: {Context}", _executorName, currentContext);
                    }
                }
            })
            {
                // As a background thread it does not keep the process alive at shutdown.
                IsBackground = true
            };
            
            thread.Start();
        }
    }
}
