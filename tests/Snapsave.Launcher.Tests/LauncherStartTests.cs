/*
 * Runs the built launcher as a separate process through stubs/run.sh from the repository root, and
 * checks its exit code and the standard-output lines starting with "Diagnostics=", one for each
 * worker run. A pending kernel-update file, --skip-update and --diagnostics each change what the
 * worker is handed, and these lines and the temp-folder log show the change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Snapsave.Launcher.Tests;

/// <summary>
/// Starts the launcher as a user does here, through stubs/run.sh: the bundled launcher in the
/// install layout, with the stand-in PowerShell running the stand-in startup.ps1.
/// </summary>
public class LauncherStartTests
{
    private static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

    /// <summary>
    /// Walks up from the test output folder, one parent at a time, until a folder holds
    /// stubs/run.sh.
    /// </summary>
    private static string FindRoot(string folder)
        => File.Exists(Path.Combine(folder, "stubs", "run.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder)!);

    private static (int ExitCode, string[] Lines) Launch(string program, string arguments, string folder)
    {
        var start = new ProcessStartInfo(program, arguments)
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        using var launcher = Process.Start(start)!;
        // An error dialog would keep the launcher open: that fails here instead of hanging.
        Assert.True(launcher.WaitForExit(60000));
        // Only the "Diagnostics=" lines are kept, one per worker started, so other output does not
        // affect the counts.
        var lines = launcher.StandardOutput.ReadToEnd().Split('\n').Where(line => line.StartsWith("Diagnostics=")).ToArray();
        return (launcher.ExitCode, lines);
    }

    private static (int ExitCode, string[] Lines) RunLauncher(string arguments) => Launch("bash", $"stubs/run.sh {arguments}", Root);

    [Fact]
    public void KernelUpdateStartsOneMoreWorkerThatSkipsIt()
    {
        var run = Path.Combine(Root, "build", "run");
        Directory.CreateDirectory(run);
        // An empty kernel-update.pending in build/run is enough to make the launcher start a
        // second worker.
        File.WriteAllText(Path.Combine(run, "kernel-update.pending"), "");
        var (exitCode, lines) = RunLauncher("");
        Assert.Equal(0, exitCode);
        Assert.Equal(2, lines.Length);
        // The first worker gets no skip flag and a ready event name starting with Local; the
        // second gets SNAPSAVE_SKIP_KERNEL_UPDATE=1.
        Assert.Contains("SNAPSAVE_LAUNCHER_MANAGED=1 SNAPSAVE_SKIP_KERNEL_UPDATE= SNAPSAVE_STARTUP_READY_EVENT=Local", lines[0]);
        Assert.Contains("SNAPSAVE_SKIP_KERNEL_UPDATE=1", lines[1]);
    }

    [Fact]
    public void SkipUpdateTellsTheWorkerToSkipItsKernelUpdate()
    {
        var (exitCode, lines) = RunLauncher("--skip-update");
        Assert.Equal(0, exitCode);
        // With --skip-update, a single worker runs with the skip flag and an empty ready event
        // name.
        Assert.EndsWith("SNAPSAVE_SKIP_KERNEL_UPDATE=1 SNAPSAVE_STARTUP_READY_EVENT=", Assert.Single(lines));
    }

    [Fact]
    public void DiagnosticsAreLoggedAndHandedToTheWorker()
    {
        var log = Path.Combine(Path.GetTempPath(), "snapsave-launcher.log");
        // Deleted first, so the checks below read only what this run logged.
        File.Delete(log);
        var (exitCode, lines) = RunLauncher("--diagnostics");
        Assert.Equal(0, exitCode);
        Assert.StartsWith("Diagnostics=True", Assert.Single(lines));
        var logged = File.ReadAllText(log);
        Assert.Contains("PowerShell worker started: True.", logged);
        Assert.Contains("PowerShell worker exited: 0.", logged);
    }

    [Fact]
    public void MissingWorkerScriptExitsOneSilently()
    {
        // Run from the test's output folder, which holds the launcher but no startup.ps1.
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        // Mono starts the launcher directly here instead of through run.sh; an exit code of 1
        // within the 60-second limit shows it ended without waiting on a dialog.
        Assert.Equal(1, Launch("mono", $"\"{Path.Combine(folder, "Snapsave.Launcher.exe")}\" --skip-update", folder).ExitCode);
    }
}
