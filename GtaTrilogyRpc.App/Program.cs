/*
 * Runs the presence service from the console for the GTA III and San Andreas integrations. It sets
 * up logging, loads the configuration once, and gives the service a PresencePublisher and a getter
 * that always returns that one config object. Status changes from the service and from the
 * publisher are echoed to the console. A background task turns typed commands into changes of the
 * service's Paused flag or into status printouts. Main waits on a TaskCompletionSource that either
 * quit or Ctrl+C completes, then disposes the service and then the publisher.
 */
using GtaTrilogyRpc.Core.Config;
using GtaTrilogyRpc.Core.Diagnostics;
using GtaTrilogyRpc.Core.Discord;
using GtaTrilogyRpc.Core.Games;
using GtaTrilogyRpc.Core.Services;
using GtaTrilogyRpc.Games.Gta3;
using GtaTrilogyRpc.Games.SanAndreas;

namespace GtaTrilogyRpc.App;

// Console start of the presence service. Typed commands stand in for the tray menu.
public static class Program
{
    public static async Task Main()
    {
        // Logging starts at Info before the config is read, so messages written while loading it
        // are kept; the configured level replaces it right after.
        Log.Configure(AppPaths.LogFile, console: true, LogLevel.Info);
        var config = ConfigStore.Load(AppPaths.ConfigFile);
        Log.MinimumLevel = config.LogLevel;
        // LastLoadError and LastLoadCreatedFile describe the Load call just made, so they are read
        // straight after it.
        if (ConfigStore.LastLoadError is { } error)
        {
            Console.WriteLine(error);
        }

        if (ConfigStore.LastLoadCreatedFile)
        {
            Console.WriteLine("Created the configuration file " + AppPaths.ConfigFile);
        }

        var publisher = new PresencePublisher();
        var service = new PresenceService(new IGameIntegration[] { new Gta3Integration(), new SanAndreasIntegration() }, publisher, () => config);
        service.StatusChanged += status => Console.WriteLine("Status: " + status);
        publisher.StatusChanged += status => Console.WriteLine("Discord: " + status);
        service.Start();
        Console.WriteLine("Status: " + service.Status);
        Console.WriteLine("Commands: pause, resume, status, quit (or Ctrl+C)");

        var quit = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the key press keeps the process from being terminated, so Main can still
            // dispose the service and the publisher.
            e.Cancel = true;
            // TrySetResult, not SetResult, because Ctrl+C and quit may both fire, or Ctrl+C may be
            // pressed twice; later calls are ignored.
            quit.TrySetResult();
        };

        // End of input leaves the program running; only quit or Ctrl+C stops it.
        _ = Task.Run(() =>
        {
            while (Console.ReadLine() is { } line)
            {
                switch (line.Trim().ToLowerInvariant())
                {
                    case "pause":
                        service.Paused = true;
                        Console.WriteLine("Paused: presence cleared");
                        break;
                    case "resume":
                        service.Paused = false;
                        Console.WriteLine("Resumed");
                        break;
                    case "status":
                        Console.WriteLine($"Status: {service.Status}{(service.Paused ? " (paused)" : "")}");
                        Console.WriteLine("Discord: " + publisher.Status);
                        Console.WriteLine("Last snapshot: " + (service.LastSnapshot?.ToString() ?? "none"));
                        break;
                    case "quit":
                        quit.TrySetResult();
                        return;
                    case "":
                        break;
                    default:
                        Console.WriteLine("Commands: pause, resume, status, quit");
                        break;
                }
            }
        });

        await quit.Task;
        // The service is disposed first, before the publisher it was given.
        await service.DisposeAsync();
        // Disposing the publisher clears the presence before it lets go of Discord.
        await publisher.DisposeAsync();
        Log.Info("Stopped");
    }
}
