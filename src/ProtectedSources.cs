using System;
using System.Diagnostics;

namespace Snapsave.Launcher;

/// <summary>
/// The app's protected PowerShell sources, embedded only in a release build. This repository holds
/// none of them, so StartPowerShell runs startup.ps1 from the app folder instead.
/// </summary>
static class ProtectedSources
{
    internal static bool IsEmbedded => false;

    internal static Process? Start(ProcessStartInfo start, bool diagnostics)
        => throw new NotSupportedException("This build embeds no protected sources; startup.ps1 is used instead.");
}
