/*
 * Starts the plug-in for one test on an in-memory host. It begins with a fresh config file, a
 * cleared shared task list and console output captured. It also gives a device for creating tasks,
 * plus helpers to read sent tasks and to wait on conditions. Parallel tests are off because the
 * task list, console writer, PluginContext and config file are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Plugin.App.Models.Config;
using Resto.Front.Api;
using TerminalService.Sdk;
using TerminalService.Sdk.Models.Terminals;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.App.Tests;

/// <summary>
/// The plug-in started as iikoFront starts it, on an in-memory host, with a device of the guest-screen app.
/// </summary>
public sealed class StartedPlugin : IDisposable
{
    public static readonly string ConfigPath =
        Path.Combine(Path.GetDirectoryName(typeof(GuestScreenPlugin).Assembly.Location)!, "GuestScreenConfig.json");

    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new();

    public StartedPlugin(GuestScreenConfig config = null, bool isMainTerminal = true, Action<InMemoryHost> setUp = null)
    {
        Console.SetOut(_output);
        // The config file is removed first, so a test without config starts from none. A given
        // config is written before the plug-in is constructed, so the plug-in loads it.
        File.Delete(ConfigPath);
        if (config != null)
        {
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config));
        }

        lock (TerminalServiceClient.Tasks) TerminalServiceClient.Tasks.Clear();
        Host = new InMemoryHost(isMainTerminal);
        // PluginContext and setUp are applied before GuestScreenPlugin is created, because
        // creating it already registers buttons and sends tasks.
        PluginContext.Operations = Host;
        PluginContext.Notifications = Host;
        setUp?.Invoke(Host);
        Plugin = new GuestScreenPlugin();
    }

    public InMemoryHost Host { get; }

    public GuestScreenPlugin Plugin { get; }

    public TerminalServiceClient Device { get; } = new(Guid.NewGuid(), "guest-screen-app");

    public string Output => _output.ToString();

    /// <summary>The device creates a task for the plug-in.</summary>
    public ServerTask CreateTask(string method, object payload)
    {
        Device.BulkCreateTaskAsync(GuestScreenPlugin.ComponentKey, new TerminalFilter(),
            [new TerminalTaskBody<object> { Method = method, Payload = payload }]);
        // The task just created is taken to be the last one with that method on the shared list.
        return Sent(method).Last();
    }

    public static List<ServerTask> Sent(string method)
    {
        lock (TerminalServiceClient.Tasks) return TerminalServiceClient.Tasks.Where(x => x.Method == method).ToList();
    }

    public static void Until(Func<bool> condition)
    {
        // Polls every 20 ms and fails the test after ten seconds.
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        Plugin.Dispose();
        Device.Dispose();
        // The original console writer is put back last, after the plug-in and the device are
        // disposed.
        Console.SetOut(_console);
    }
}
