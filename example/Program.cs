/*
 * Picks the shared listener, or with --di one built by a service container, then prints each
 * announced update's version and delay until Enter stops it.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Nefarius.ViGEm.Runtime.Updater;

var listener = args.Contains("--di")
    ? new ServiceCollection().AddUpdateNotificationListener().BuildServiceProvider()
        .GetRequiredService<UpdateNotificationListener>()
    : UpdateNotificationListener.Instance;
listener.UpdateStarting += message =>
    Console.WriteLine($"Update to {message.SetupVersion} starts in {message.StartDelay.TotalSeconds} s");

await listener.StartAsync();
Console.WriteLine("Listening for the updater; press Enter to stop.");
Console.ReadLine();
await listener.StopAsync();
