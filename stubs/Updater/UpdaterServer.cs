// Stand-in for the ViGEm Runtime Updater, which is not to be had here: a SignalR hub at
// http://localhost:16368/ipc.
using Microsoft.AspNetCore.SignalR;

namespace Updater;

/// <summary>
/// The stand-in updater's server; Program.cs and the tests start this same one.
/// </summary>
public sealed class UpdaterServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _listeners;

    public UpdaterServer()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://localhost:16368");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(this);
        _app = builder.Build();
        _app.MapHub<IpcHub>("/ipc");
    }

    /// <summary>
    /// Gets how many listeners are connected now.
    /// </summary>
    public int Listeners => Volatile.Read(ref _listeners);

    public Task StartAsync() => _app.StartAsync();

    /// <summary>
    /// Sends the message to every connected listener.
    /// </summary>
    public Task SendAsync(Version setupVersion, TimeSpan startDelay)
    {
        return _app.Services.GetRequiredService<IHubContext<IpcHub>>().Clients.All.SendAsync(
            "ViGEmRuntimeUpdateProcessStarting", new { SetupVersion = setupVersion, StartDelay = startDelay });
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private Task Count(int change, string connectionId, string what)
    {
        Console.WriteLine($"Listener {connectionId} {what} ({Interlocked.Add(ref _listeners, change)} connected)");
        return Task.CompletedTask;
    }

    private sealed class IpcHub(UpdaterServer server) : Hub
    {
        public override Task OnConnectedAsync() => server.Count(1, Context.ConnectionId, "connected");

        public override Task OnDisconnectedAsync(Exception exception) =>
            server.Count(-1, Context.ConnectionId, "disconnected");
    }
}
