// Stand-in for the terminal-service client (TerminalService.Sdk) and, in one in-process table, the server's part
// that dispatches tasks between devices: a created task gets an id, is kept and handed to every client of the
// target component that matches the filter and is subscribed to its method; a completion is kept on the task.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;

namespace TerminalService.Sdk.Enums
{
    public enum TerminalTaskStatus
    {
        Complete,
        Error
    }
}

namespace TerminalService.Sdk.Models.Terminals
{
    public class TerminalFilter
    {
        public Dictionary<string, string> Attributes { get; set; } = new();
    }

    public class TerminalTaskBody<T>
    {
        public string Method { get; set; }

        public int RelativeExpiration { get; set; }

        public T Payload { get; set; }
    }

    public class TerminalTask<T>
    {
        public Guid Id { get; set; }

        public string Method { get; set; }

        public T Payload { get; set; }
    }
}

namespace TerminalService.Sdk.Interfaces
{
    public interface ITerminalService
    {
        Task BulkCreateTaskAsync(string component, TerminalFilter filter, IEnumerable<TerminalTaskBody<object>> tasks);

        void SubscribeTaskCreated<T>(string method, Action<TerminalTask<T>> handler);

        Task TaskCompleteAsync(Guid taskId, TerminalTaskStatus status, object result);
    }

    public interface IDeviceService
    {
        Guid TryGetDeviceGuid();
    }
}

namespace TerminalService.Sdk
{
    /// <summary>A task kept by the server, with its completion.</summary>
    public class ServerTask
    {
        public Guid Id { get; set; }

        public string Component { get; set; }

        public string Method { get; set; }

        public string Payload { get; set; }

        public TerminalTaskStatus? Status { get; set; }

        public string Result { get; set; }
    }

    /// <summary>
    /// The client of one device: its id (also its attribute "TerminalId"), its component and attributes.
    /// Disposing it takes it off the server.
    /// </summary>
    public sealed class TerminalServiceClient : ITerminalService, IDeviceService, IDisposable
    {
        private static readonly List<TerminalServiceClient> Clients = [];

        private readonly Dictionary<string, Action<Guid, string>> _handlers = new();

        /// <summary>Every task that the server was given; lock it to read it.</summary>
        public static List<ServerTask> Tasks { get; } = [];

        public TerminalServiceClient(Guid deviceId, string component, Dictionary<string, string> attributes = null)
        {
            DeviceId = deviceId;
            Component = component;
            Attributes = new Dictionary<string, string>(attributes ?? new()) { ["TerminalId"] = deviceId.ToString() };
            lock (Clients) Clients.Add(this);
        }

        public Guid DeviceId { get; }

        public string Component { get; }

        public Dictionary<string, string> Attributes { get; }

        public Guid TryGetDeviceGuid() => DeviceId;

        public Task BulkCreateTaskAsync(string component, TerminalFilter filter, IEnumerable<TerminalTaskBody<object>> tasks)
        {
            foreach (var body in tasks)
            {
                var task = new ServerTask
                {
                    Id = Guid.NewGuid(),
                    Component = component,
                    Method = body.Method,
                    Payload = JsonConvert.SerializeObject(body.Payload)
                };
                Console.WriteLine($"[terminal-service] task {task.Method} -> {component} " +
                                  $"{JsonConvert.SerializeObject(filter?.Attributes)}: {task.Payload}");
                List<Action<Guid, string>> receivers;
                lock (Tasks) Tasks.Add(task);
                lock (Clients)
                {
                    receivers = Clients
                        .Where(c => c.Component == component
                                    && (filter?.Attributes ?? new()).All(a => c.Attributes.TryGetValue(a.Key, out var v) && v == a.Value))
                        .Select(c => c._handlers.TryGetValue(task.Method, out var handler) ? handler : null)
                        .Where(h => h != null)
                        .ToList();
                }

                receivers.ForEach(handler => handler(task.Id, task.Payload));
            }

            return Task.CompletedTask;
        }

        public void SubscribeTaskCreated<T>(string method, Action<TerminalTask<T>> handler)
        {
            lock (Clients)
            {
                _handlers[method] = (id, payload) => handler(new TerminalTask<T>
                {
                    Id = id,
                    Method = method,
                    Payload = JsonConvert.DeserializeObject<T>(payload)
                });
            }
        }

        public Task TaskCompleteAsync(Guid taskId, TerminalTaskStatus status, object result)
        {
            var json = JsonConvert.SerializeObject(result);
            Console.WriteLine($"[terminal-service] task {taskId} completed {status}: {json}");
            lock (Tasks)
            {
                var task = Tasks.FirstOrDefault(x => x.Id == taskId);
                if (task != null)
                {
                    task.Status = status;
                    task.Result = json;
                }
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            lock (Clients) Clients.Remove(this);
        }
    }
}
