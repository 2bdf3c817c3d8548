/*
 * Runs UpdateNotificationListener against an in-process UpdaterServer on port 16368. Each test
 * connects a listener, sends messages through the server and checks what UpdateStarting raised.
 * ListenAsync attaches a blocking queue and waits until the server counts one connection.
 * Clients.All reaches only connected clients, so sending any sooner could lose a message.
 * AssertNext then takes messages in arrival order.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Nefarius.ViGEm.Runtime.Updater;
using Updater;
using Xunit;

namespace Tests;

/// <summary>
/// Each test starts the updater's stand-in on port 16368; tests of one class never run in parallel.
/// Instance can be started only once per process, so only one test uses it.
/// </summary>
public sealed class UpdateNotificationListenerTests
{
    /// <summary>
    /// This bounds every wait on connection counts and received messages, so a broken listener
    /// fails a test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Instance_RaisesUpdateStartingWithTheSentValues()
    {
        // await using stops and disposes the server at the end, freeing the port for the next
        // test.
        await using var updater = await StartUpdaterAsync();
        var listener = UpdateNotificationListener.Instance;
        var received = await ListenAsync(updater, listener);

        // Two sends in a row check order, and the half-second delay checks that fractional seconds
        // survive.
        await updater.SendAsync(new Version(1, 22, 0), TimeSpan.FromSeconds(5));
        await updater.SendAsync(new Version(2, 0, 1), TimeSpan.FromSeconds(0.5));

        AssertNext(received, new Version(1, 22, 0), TimeSpan.FromSeconds(5));
        AssertNext(received, new Version(2, 0, 1), TimeSpan.FromSeconds(0.5));
        await listener.StopAsync();
    }

    [Fact]
    public async Task StopAsync_DisconnectsAndRaisesNothingMore()
    {
        await using var updater = await StartUpdaterAsync();
        var listener = NewContainerListener();
        var received = await ListenAsync(updater, listener);
        await updater.SendAsync(new Version(1, 0), TimeSpan.Zero);
        AssertNext(received, new Version(1, 0), TimeSpan.Zero);

        await listener.StopAsync();

        // Waiting for the count to reach zero means the disconnect is done before the next send,
        // so the check below tests the listener, not timing.
        Assert.True(SpinWait.SpinUntil(() => updater.Listeners == 0, Timeout));
        await updater.SendAsync(new Version(2, 0), TimeSpan.Zero);
        // One quiet second counts as proof that nothing more was raised.
        Assert.False(received.TryTake(out _, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task StopAsync_RightAfterStartAsync_NeitherThrowsNorHangs()
    {
        var listener = NewContainerListener();
        await listener.StartAsync();
        // No server runs here, so the listener is stopped while it still cannot connect; WaitAsync
        // turns a hang into a TimeoutException.
        await listener.StopAsync().WaitAsync(Timeout);
    }

    [Fact]
    public async Task StartAsync_BeforeTheUpdaterRuns_ConnectsOnceItDoes()
    {
        var listener = NewContainerListener();
        await listener.StartAsync();
        // The listener tries for a second with nothing to reach before the server appears.
        await Task.Delay(TimeSpan.FromSeconds(1));
        await using var updater = await StartUpdaterAsync();

        Assert.True(SpinWait.SpinUntil(() => updater.Listeners == 1, Timeout));
        await listener.StopAsync();
    }

    [Fact]
    public async Task AddUpdateNotificationListener_RegistersOneWorkingListener()
    {
        // Registering twice must leave a single service descriptor.
        var services = new ServiceCollection().AddUpdateNotificationListener().AddUpdateNotificationListener();
        Assert.Single(services);
        await using var updater = await StartUpdaterAsync();
        var listener = services.BuildServiceProvider().GetRequiredService<UpdateNotificationListener>();
        var received = await ListenAsync(updater, listener);

        await updater.SendAsync(new Version(3, 1), TimeSpan.FromSeconds(2));

        AssertNext(received, new Version(3, 1), TimeSpan.FromSeconds(2));
        await listener.StopAsync();
    }

    private static UpdateNotificationListener NewContainerListener() =>
        new ServiceCollection().AddUpdateNotificationListener().BuildServiceProvider()
            .GetRequiredService<UpdateNotificationListener>();

    private static async Task<UpdaterServer> StartUpdaterAsync()
    {
        var updater = new UpdaterServer();
        await updater.StartAsync();
        return updater;
    }

    private static async Task<BlockingCollection<ViGEmRuntimeUpdateProcessStartingMessage>> ListenAsync(
        UpdaterServer updater, UpdateNotificationListener listener)
    {
        var received = new BlockingCollection<ViGEmRuntimeUpdateProcessStartingMessage>();
        // The handler is attached before StartAsync, so it is in place before any message can be
        // delivered.
        listener.UpdateStarting += received.Add;
        await listener.StartAsync();
        Assert.True(SpinWait.SpinUntil(() => updater.Listeners == 1, Timeout));
        return received;
    }

    private static void AssertNext(
        BlockingCollection<ViGEmRuntimeUpdateProcessStartingMessage> received, Version version, TimeSpan delay)
    {
        Assert.True(received.TryTake(out var message, Timeout));
        Assert.Equal((version, delay), (message.SetupVersion, message.StartDelay));
    }
}
