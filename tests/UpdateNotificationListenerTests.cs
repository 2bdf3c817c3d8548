using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Nefarius.ViGEm.Runtime.Updater;
using Updater;
using Xunit;

namespace Tests;

/// <summary>
/// Each test starts the updater's stand-in on port 16368; tests of one class never run in parallel.
/// </summary>
public sealed class UpdateNotificationListenerTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Instance_RaisesUpdateStartingWithTheSentValues()
    {
        await using var updater = new UpdaterServer();
        await updater.StartAsync();
        var listener = UpdateNotificationListener.Instance;
        var received = new BlockingCollection<ViGEmRuntimeUpdateProcessStartingMessage>();
        listener.UpdateStarting += received.Add;
        await listener.StartAsync();
        try
        {
            Assert.True(SpinWait.SpinUntil(() => updater.Listeners == 1, Timeout));
            await updater.SendAsync(new Version(1, 22, 0), TimeSpan.FromSeconds(5));
            await updater.SendAsync(new Version(2, 0, 1), TimeSpan.FromSeconds(0.5));

            Assert.True(received.TryTake(out var first, Timeout));
            Assert.Equal((new Version(1, 22, 0), TimeSpan.FromSeconds(5)), (first.SetupVersion, first.StartDelay));
            Assert.True(received.TryTake(out var second, Timeout));
            Assert.Equal((new Version(2, 0, 1), TimeSpan.FromSeconds(0.5)), (second.SetupVersion, second.StartDelay));
        }
        finally
        {
            listener.UpdateStarting -= received.Add;
            await listener.StopAsync();
        }
    }
}
