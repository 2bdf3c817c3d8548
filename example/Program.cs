using System;
using Nefarius.ViGEm.Runtime.Updater;

var listener = UpdateNotificationListener.Instance;
listener.UpdateStarting += message =>
    Console.WriteLine($"Update to {message.SetupVersion} starts in {message.StartDelay.TotalSeconds} s");

await listener.StartAsync();
Console.WriteLine("Listening for the updater; press Enter to stop.");
Console.ReadLine();
await listener.StopAsync();
