/*
 * Drives the real UpdateDialog on the UI thread: Run shows it modally and a WinForms timer clicks
 * buttons by their text as they appear, while the check and the download are plain delegates. The
 * tests cover a failing check, saving the auto-check box and a skipped version, applying a release
 * at once or after the restart prompt, and cancelling a running download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velopack;
using Xunit;

namespace Snapsave.Launcher.Tests;

public class UpdateDialogTests
{
    /// <summary>
    /// Version 2.0.0 is what Offer shows and what the skip button stores.
    /// </summary>
    private static readonly UpdateInfo Release = new(
        new VelopackAsset { PackageId = "Snapsave", Version = SemanticVersion.Parse("2.0.0") }, false, null!, Array.Empty<VelopackAsset>());

    private static readonly Func<Task<UpdateInfo?>> NoCheck = () => Task.FromResult<UpdateInfo?>(null);

    /// <summary>
    /// Current version 1.0.0, light colours, and no open-in-background delegate, so no "先使用秒存"
    /// button appears; canRestartInBackground fixes which path follows a download.
    /// </summary>
    private static UpdateDialog Dialog(Func<Task<UpdateInfo?>> check, Func<UpdateInfo, Action<int>, CancellationToken, Task> download,
        bool canRestartInBackground, UpdatePreferences? preferences = null, Action? save = null)
        => new("1.0.0", false, preferences ?? new UpdatePreferences(), save ?? (() => { }), check, download,
            () => canRestartInBackground, null, true);

    /// <summary>
    /// Every control under parent, depth first, since the buttons sit inside the FlowLayoutPanel.
    /// </summary>
    private static IEnumerable<Control> All(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(All(control)));

    /// <summary>
    /// Shows the dialog and clicks the buttons with these texts in turn, each once it appears.
    /// A dialog still open after 20 s is closed so that a broken flow fails instead of hanging.
    /// </summary>
    private static void Run(UpdateDialog dialog, params string[] clicks)
    {
        var pending = new Queue<string>(clicks);
        var stopwatch = Stopwatch.StartNew();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // Ticks run on the UI thread inside ShowDialog's message loop, so a click here acts like a
        // user's; a button text not yet shown is tried again on the next 50 ms tick.
        timer.Tick += (_, _) =>
        {
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(20)) dialog.Close();
            var button = pending.Count == 0 ? null
                : All(dialog).OfType<Button>().FirstOrDefault(candidate => candidate.Text == pending.Peek());
            if (button is null) return;
            pending.Dequeue();
            button.PerformClick();
        };
        timer.Start();
        dialog.ShowDialog();
        // A text left in the queue means the flow never offered that button.
        Assert.Empty(pending);
    }

    [Fact]
    public void FailingCheckShowsItsMessageAndAppliesNothing()
    {
        using var dialog = Dialog(() => Task.FromException<UpdateInfo?>(new InvalidOperationException("An active license is required")),
            (_, _, _) => Task.CompletedTask, true);
        // StartCheck only hooks Shown, so the failing check runs once Run shows the dialog.
        dialog.StartCheck();
        Run(dialog, "关闭");
        Assert.Contains(All(dialog), control => control.Text.Contains("An active license is required"));
        Assert.Null(dialog.ApplyRelease);
    }

    [Fact]
    public void AutoCheckBoxAndSkippedVersionAreSaved()
    {
        var path = Path.GetTempFileName();
        var preferences = new UpdatePreferences();
        using var dialog = Dialog(NoCheck, (_, _, _) => Task.CompletedTask, true, preferences, () => preferences.Save(path));
        dialog.Offer(Release);
        // Unchecking before the dialog is shown already writes the file, through the
        // CheckedChanged handler.
        All(dialog).OfType<CheckBox>().Single().Checked = false;
        Assert.False(UpdatePreferences.Read(path).AutoCheck);
        Run(dialog, "跳过此版本");
        Assert.Equal("2.0.0", UpdatePreferences.Read(path).SkippedVersion);
        Assert.Null(dialog.ApplyRelease);
    }

    [Fact]
    public void DownloadAppliesAtOnceOrAfterRestart()
    {
        Func<UpdateInfo, Action<int>, CancellationToken, Task> download = (_, progress, _) => Task.Run(() =>
        {
            progress(40);
            progress(100);
        });
        using (var background = Dialog(NoCheck, download, true))
        {
            background.Offer(Release);
            Run(background, "更新");
            Assert.Same(Release, background.ApplyRelease);
            // With a background restart allowed, no prompt appears: the release is taken, the
            // dialog closes, and the bar holds the last reported value.
            Assert.Equal(100, All(background).OfType<ProgressBar>().Single().Value);
        }
        using var prompt = Dialog(NoCheck, download, false);
        prompt.Offer(Release);
        Run(prompt, "更新", "立即重启");
        Assert.Same(Release, prompt.ApplyRelease);
    }

    [Fact]
    public void CancelStopsTheDownloadAndAppliesNothing()
    {
        var token = CancellationToken.None;
        using var dialog = Dialog(NoCheck, async (_, _, cancel) =>
        {
            // Kept so the test can see that closing the dialog cancelled the token the download
            // was given.
            token = cancel;
            await Task.Delay(Timeout.Infinite, cancel);
        }, true);
        dialog.Offer(Release);
        // "取消" only closes the window; OnFormClosed then cancels the token, and the awaiting
        // download ends.
        Run(dialog, "更新", "取消");
        Assert.True(token.IsCancellationRequested);
        Assert.Null(dialog.ApplyRelease);
    }
}
