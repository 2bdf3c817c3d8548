// Stand-in for the ViGEm Runtime Updater: sends each "<version> <delay in seconds>" typed to every
// listener.
using System.Globalization;
using Updater;

await using var server = new UpdaterServer();
await server.StartAsync();
Console.WriteLine("Type \"<version> <delay in seconds>\", for example 1.22.0 5; end with Ctrl+D.");
while (Console.ReadLine() is { } line)
{
    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 2 && Version.TryParse(parts[0], out var version) &&
        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
    {
        await server.SendAsync(version, TimeSpan.FromSeconds(seconds));
        Console.WriteLine($"Sent {version}, starting in {seconds} s");
    }
}
