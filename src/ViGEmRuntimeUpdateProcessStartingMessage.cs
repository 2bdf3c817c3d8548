using System;

namespace Nefarius.ViGEm.Runtime.Updater;

/// <summary>
/// Carries the version of the upcoming setup.
/// </summary>
public sealed class ViGEmRuntimeUpdateProcessStartingMessage
{
    /// <summary>
    /// Gets the version of the new package.
    /// </summary>
    public Version SetupVersion { get; init; }

    /// <summary>
    /// Gets the time in between the message was sent and the setup process actually starting.
    /// </summary>
    public TimeSpan StartDelay { get; init; }
}
