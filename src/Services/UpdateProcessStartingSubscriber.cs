using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;

namespace Nefarius.ViGEm.Runtime.Updater.Services;

/// <summary>
/// Background service that manages client connection to SignalR server.
/// </summary>
internal sealed class UpdateProcessStartingSubscriber : BackgroundService
{
    private readonly UpdateNotificationListener _listener;
    private HubConnection _hubConnection;

    public UpdateProcessStartingSubscriber(UpdateNotificationListener listener)
    {
        _listener = listener;
    }

    /// <summary>
    /// Background task that automatically reconnects in case of failures.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Built here rather than in the constructor so nothing connects before the host starts.
        _hubConnection = new HubConnectionBuilder()
            .WithUrl("ws://localhost:16368/ipc")
            .WithAutomaticReconnect()
            .Build();

        // Handler is attached before StartAsync so no message arriving right after connecting is
        // missed.
        _hubConnection
            .On<ViGEmRuntimeUpdateProcessStartingMessage>("ViGEmRuntimeUpdateProcessStarting", message =>
            {
                _listener.InvokeUpdateStarting(message);
            });

        // Automatic reconnect only covers drops after a successful start, so the first start is
        // retried until the updater answers or the host stops.
        while (true)
        {
            try
            {
                await _hubConnection.StartAsync(stoppingToken);
                return;
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
            }
        }
    }

    /// <summary>
    /// Stops the connection when the host stops, after the start has been cancelled; there is none
    /// when the host stops before ExecuteAsync has run.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        if (_hubConnection != null)
        {
            await _hubConnection.StopAsync(cancellationToken);
        }
    }
}
