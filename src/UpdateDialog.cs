using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velopack;

namespace Snapsave.Launcher;

/// <summary>
/// The update window that TryUpdate shows: the check, the offer, the download and the restart
/// prompt, one state at a time. It is built in code so the launcher needs no designer files.
/// </summary>
sealed class UpdateDialog : Form
{
    private readonly string _current;
    private readonly UpdatePreferences _preferences;
    private readonly Action _save;
    private readonly Func<Task<UpdateInfo?>> _check;
    private readonly Func<UpdateInfo, Action<int>, CancellationToken, Task> _download;
    private readonly Func<bool> _canRestartInBackground;
    private readonly Func<bool>? _openInBackground;
    private readonly bool _closesRunningApp;
    private readonly Label _status = new() { Dock = DockStyle.Fill };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Bottom, Visible = false };
    private readonly CheckBox _autoCheck = new() { Dock = DockStyle.Bottom, Text = "自动检查更新" };
    private readonly FlowLayoutPanel _buttons = new()
    {
        Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true
    };
    /// <summary>
    /// Cancelled when the window closes, so a running download stops and a late result of the
    /// check or download no longer changes a closed dialog.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();

    /// <summary>
    /// Set only when the user chose to install a downloaded release. Any other way of closing
    /// leaves it null.
    /// </summary>
    internal UpdateInfo? ApplyRelease { get; private set; }

    internal UpdateDialog(string current, bool dark, UpdatePreferences preferences, Action save,
        Func<Task<UpdateInfo?>> check, Func<UpdateInfo, Action<int>, CancellationToken, Task> download,
        Func<bool> canRestartInBackground, Func<bool>? openInBackground, bool closesRunningApp)
    {
        _current = current;
        _preferences = preferences;
        _save = save;
        _check = check;
        _download = download;
        _canRestartInBackground = canRestartInBackground;
        _openInBackground = openInBackground;
        _closesRunningApp = closesRunningApp;
        Text = "秒存 更新";
        ClientSize = new Size(440, 190);
        Padding = new Padding(12);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        if (dark)
        {
            // Child controls take the form's colours unless they set their own.
            BackColor = Color.FromArgb(32, 32, 32);
            ForeColor = Color.Gainsboro;
        }
        _autoCheck.Checked = preferences.AutoCheck;
        // Saved at once, so the choice holds even when no update is installed.
        _autoCheck.CheckedChanged += (_, _) =>
        {
            _preferences.AutoCheck = _autoCheck.Checked;
            _save();
        };
        // Docking takes the last control first: the buttons at the bottom, the status fills the rest.
        Controls.AddRange(new Control[] { _status, _progress, _autoCheck, _buttons });
    }

    /// <summary>
    /// The check runs once the window is shown, so its result comes back on the UI thread.
    /// </summary>
    internal void StartCheck()
    {
        SetState("正在检查更新…");
        Shown += async (_, _) =>
        {
            UpdateInfo? release;
            try
            {
                release = await _check();
            }
            catch (Exception exception)
            {
                // Without a valid update token this is the license error that check() throws.
                if (!_closed.IsCancellationRequested)
                    SetState($"检查更新失败：{exception.Message}", NewButton("关闭", Close));
                return;
            }
            if (_closed.IsCancellationRequested) return;
            if (release is null) SetState("已是最新版本。", NewButton("关闭", Close));
            else Offer(release);
        };
    }

    internal void Offer(UpdateInfo release)
    {
        string version = release.TargetFullRelease.Version.ToString();
        SetState($"发现新版本：{version}",
            NewButton("更新", () => Download(release)),
            NewButton("跳过此版本", () =>
            {
                // TryUpdate's automatic path offers nothing for this version again.
                _preferences.SkippedVersion = version;
                _save();
                Close();
            }),
            NewButton("稍后", Close),
            UseInBackground());
    }

    private async void Download(UpdateInfo release)
    {
        _progress.Visible = true;
        SetState("正在下载更新…", NewButton("取消", Close), UseInBackground());
        // Progress<int> is made on the UI thread, so reports from the download's thread are
        // posted back to it.
        IProgress<int> progress = new Progress<int>(percent => _progress.Value = percent);
        try
        {
            await _download(release, progress.Report, _closed.Token);
        }
        catch (Exception exception)
        {
            // A download stopped by closing the window has nothing more to show.
            if (_closed.IsCancellationRequested) return;
            _progress.Visible = false;
            SetState($"下载更新失败：{exception.Message}", NewButton("关闭", Close));
            return;
        }
        if (_closed.IsCancellationRequested) return;
        // With nothing running that would have to be closed, the release is applied at once.
        if (_canRestartInBackground())
        {
            ApplyRelease = release;
            Close();
            return;
        }
        SetState("更新已下载，是否立即重启秒存？" + (_closesRunningApp ? "\n秒存主窗口将被关闭。" : ""),
            NewButton("立即重启", () =>
            {
                ApplyRelease = release;
                Close();
            }),
            NewButton("稍后", Close));
    }

    /// <summary>
    /// Lets the app be used while the update goes on; in the staged path this starts the app.
    /// </summary>
    private Button? UseInBackground() => _openInBackground is null ? null
        : NewButton("先使用秒存", () =>
        {
            if (_openInBackground()) WindowState = FormWindowState.Minimized;
        });

    private void SetState(string text, params Button?[] buttons)
    {
        _status.Text = $"当前版本：{_current}\n\n{text}";
        _buttons.Controls.Clear();
        foreach (var button in buttons)
            if (button is not null) _buttons.Controls.Add(button);
    }

    private static Button NewButton(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => click();
        return button;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _closed.Cancel();
        base.OnFormClosed(e);
    }
}
