using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nefarius.ViGEm.Runtime.Updater.Services;

namespace Nefarius.ViGEm.Runtime.Updater;

/// <summary>
/// Listens for notifications from the ViGEm Runtime Updater.
/// </summary>
public sealed class UpdateNotificationListener
{
    private readonly IHost _host;

    /// <summary>
    /// Gets the global singleton instance.
    /// </summary>
    public static UpdateNotificationListener Instance => LazyInstance.Value;

    /// <summary>
    /// Emitted when a new update is about to be installed.
    /// </summary>
    public event Action<ViGEmRuntimeUpdateProcessStartingMessage> UpdateStarting;

    /// <summary>
    /// Triggers from SignalR connection.
    /// </summary>
    /// <param name="message"></param>
    internal void InvokeUpdateStarting(ViGEmRuntimeUpdateProcessStartingMessage message)
    {
        // Runs on the connection's callback thread; with no subscribers the message is dropped
        // silently.
        UpdateStarting?.Invoke(message);
    }

    /// <summary>
    /// Each instance owns a separate host and subscriber, so a second instance opens a second
    /// connection.
    /// </summary>
    internal UpdateNotificationListener()
    {
        _host = Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) =>
            {
                services
                    .AddSignalR();

                // Registers this very object so the subscriber raises events on it rather than on
                // a container-built copy.
                services.AddSingleton(this);

                services.AddHostedService<UpdateProcessStartingSubscriber>();
            })
            .Build();
    }

    /// <summary>
    /// Lazy defers building the host until Instance is first read and builds it only once across
    /// threads.
    /// </summary>
    private static readonly Lazy<UpdateNotificationListener> LazyInstance = new(() => new UpdateNotificationListener());

    /// <summary>
    /// Starts listening for notifications.
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        // Starting the host starts the hosted subscriber, which opens the connection.
        return _host.StartAsync(ct);
    }

    /// <summary>
    /// Stops listening for notifications.
    /// </summary>
    public Task StopAsync(CancellationToken ct = default)
    {
        return _host.StopAsync(ct);
    }
}
