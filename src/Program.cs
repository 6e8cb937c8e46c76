/*
 * Launches the PowerShell-based app as a child process and runs license-gated update checks around
 * it. Main picks a mode from the arguments: a check against an app window that is already open, an
 * update already staged for restart, or a normal start. In a normal start the worker signals a
 * named event once it is ready, and the launcher then offers any new release while the app keeps
 * running. TryUpdate builds a Velopack UpdateManager whose web source downloads through
 * CysavanTokenDownloader, which sends the stored token only to the feed path and bounds every
 * response by size and deadline. A session-wide mutex keeps checks from overlapping, and the
 * running app is closed only after the user picks a release to apply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Snapsave.Launcher;

/// <summary>
/// Velopack downloader that adds the license token to feed requests and follows redirects by hand,
/// so every hop is checked again before any bytes are read.
/// </summary>
sealed class CysavanTokenDownloader : IFileDownloader, IDisposable
{
    /// <summary>
    /// Cap for feed and metadata responses: 16 MiB.
    /// </summary>
    private const long MaxFeedBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Cap for package files: 2 GiB. It is checked both against Content-Length and against the
    /// bytes actually received.
    /// </summary>
    private const long MaxPackageBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// Holds only the scheme, host and port of the feed base. IsCysavanReleaseUrl compares request
    /// URLs with it to decide whether the token is attached.
    /// </summary>
    private readonly Uri _cysavanOrigin;
    private readonly string _token;
    private readonly HttpClient _client;

    /// <summary>
    /// A handler passed in is used as it is, so its redirect and decompression settings become the
    /// caller's responsibility.
    /// </summary>
    internal CysavanTokenDownloader(Uri feedBase, string token, HttpMessageHandler? handler = null)
    {
        // The feed base must match the fixed origin exactly. It needs HTTPS on port 443, no user
        // info, query or fragment, and a path equal to FeedPath, or construction throws.
        if (feedBase.Scheme != Uri.UriSchemeHttps
            || !feedBase.Host.Equals("releases.example", StringComparison.OrdinalIgnoreCase)
            || feedBase.Port != 443
            || feedBase.UserInfo.Length != 0
            || feedBase.Query.Length != 0
            || feedBase.Fragment.Length != 0
            || feedBase.AbsolutePath != Program.FeedPath)
            throw new ArgumentException("Unexpected Cysavan release feed origin.", nameof(feedBase));
        _cysavanOrigin = new Uri(feedBase.GetLeftPart(UriPartial.Authority));
        _token = token;
        // Automatic redirects are off because SendFollowingSafeRedirectsAsync must see each
        // Location header to recheck the scheme and decide on the token.
        handler ??= new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip
                | System.Net.DecompressionMethods.Deflate
        };
        // The client never times out by itself. Each call instead gets a deadline token from
        // CreateDeadline.
        _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public async Task<string> DownloadString(
        string url,
        IDictionary<string, string>? headers = null,
        double timeout = 30)
    {
        var bytes = await ReadBoundedAsync(url, headers, timeout, MaxFeedBytes, CancellationToken.None)
            .ConfigureAwait(false);
        // The decoder throws on invalid UTF-8 rather than substituting characters, so a corrupt
        // feed fails the check.
        return new UTF8Encoding(false, true).GetString(bytes);
    }

    public Task<byte[]> DownloadBytes(
        string url,
        IDictionary<string, string>? headers = null,
        double timeout = 30)
        => ReadBoundedAsync(url, headers, timeout, MaxFeedBytes, CancellationToken.None);

    public async Task DownloadFile(
        string url,
        string targetFile,
        Action<int> progress,
        IDictionary<string, string>? headers = null,
        double timeout = 30,
        CancellationToken cancelToken = default)
    {
        // The deadline covers the whole transfer, not just the headers. A slow package download
        // that runs past it is cancelled and its partial file removed.
        using var deadline = CreateDeadline(timeout, cancelToken);
        using var response = await SendFollowingSafeRedirectsAsync(url, headers, deadline.Token).ConfigureAwait(false);
        var expectedLength = response.Content.Headers.ContentLength;
        // A declared length over the cap fails before any file is created. A missing header passes
        // here and is caught by the running count below.
        if (expectedLength is > MaxPackageBytes)
            throw new HttpRequestException("Release package exceeds the size limit.");
        var directory = Path.GetDirectoryName(targetFile);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        bool completed = false;
        try
        {
            using var input = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            using var output = new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None,
                131072, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var buffer = new byte[131072];
            long received = 0;
            // Starts at -1 so the first computed percentage, even 0, is always reported.
            int previous = -1;
            while (true)
            {
                int read = await input.ReadAsync(buffer.AsMemory(), deadline.Token).ConfigureAwait(false);
                if (read == 0) break;
                received += read;
                if (received > MaxPackageBytes)
                    throw new HttpRequestException("Release package exceeds the size limit.");
                await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token).ConfigureAwait(false);
                if (expectedLength is > 0)
                {
                    // Example: 50 MB received of 200 MB gives 25. The clamp keeps the value at 100
                    // when the server sends more than it declared.
                    var percent = (int)Math.Clamp(received * 100 / expectedLength.Value, 0, 100);
                    // Progress fires only when the whole percentage changes, so there are at most
                    // about 101 callbacks whatever the file size.
                    if (percent != previous)
                    {
                        previous = percent;
                        progress(percent);
                    }
                }
            }
            await output.FlushAsync(deadline.Token).ConfigureAwait(false);
            // A final 100 is always sent, which is the only report when Content-Length is unknown.
            progress(100);
            completed = true;
        }
        finally
        {
            // Any failure or cancellation deletes the partial file so that a truncated package is
            // never left at targetFile. Errors from the delete itself are ignored so they do not
            // hide the original exception.
            if (!completed)
            {
                try { File.Delete(targetFile); }
                catch
                {
                }
            }
        }
    }

    private async Task<byte[]> ReadBoundedAsync(
        string url,
        IDictionary<string, string>? headers,
        double timeout,
        long maxBytes,
        CancellationToken cancelToken)
    {
        using var deadline = CreateDeadline(timeout, cancelToken);
        using var response = await SendFollowingSafeRedirectsAsync(url, headers, deadline.Token).ConfigureAwait(false);
        var expectedLength = response.Content.Headers.ContentLength;
        // The header check is an early rejection only. The loop below enforces the cap for chunked
        // or misreported responses.
        if (expectedLength > 0 && expectedLength > maxBytes)
            throw new HttpRequestException("Release feed exceeds the size limit.");
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[32 * 1024];
        while (true)
        {
            int read = await stream.ReadAsync(chunk.AsMemory(), deadline.Token).ConfigureAwait(false);
            if (read == 0)
                break;
            // The check runs before writing, so the buffer never grows past maxBytes.
            if (buffer.Length + read > maxBytes)
                throw new HttpRequestException("Release feed exceeds the size limit.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    private async Task<HttpResponseMessage> SendFollowingSafeRedirectsAsync(
        string url,
        IDictionary<string, string>? headers,
        CancellationToken cancellationToken)
    {
        // Only absolute HTTPS URLs without user info are sent, including the first URL that
        // Velopack supplies.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var current)
            || current.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(current.UserInfo))
            throw new HttpRequestException("Only HTTPS update URLs are accepted.");
        // Requests for redirect values 0 through 5 may each answer with a redirect. A redirect on
        // the sixth request (redirect == 5) throws, so at most five hops are followed.
        for (int redirect = 0; redirect <= 5; redirect++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            if (headers is not null)
                foreach (var header in headers)
                {
                    // A caller-supplied token header is always dropped. The token is added only by
                    // the check below, so it cannot leak through the headers dictionary.
                    if (header.Key.Equals("X-License-Token", StringComparison.OrdinalIgnoreCase))
                        continue;
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            // The token goes only to the same scheme, host and port under FeedPath. A redirect to
            // another host is fetched without it.
            if (IsCysavanReleaseUrl(current))
                request.Headers.TryAddWithoutValidation("X-License-Token", _token);
            // Reads headers only, so redirect and error responses are disposed without downloading
            // a body. The returned response's stream is read later by the caller.
            var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is System.Net.HttpStatusCode.Moved
                or System.Net.HttpStatusCode.Redirect
                or System.Net.HttpStatusCode.RedirectMethod
                or System.Net.HttpStatusCode.TemporaryRedirect
                or (System.Net.HttpStatusCode)308)
            {
                var location = response.Headers.Location;
                response.Dispose();
                if (location is null || redirect == 5)
                    throw new HttpRequestException("Invalid or excessive update redirect.");
                // Relative Location values are resolved against the current URL before being
                // rechecked.
                current = location.IsAbsoluteUri ? location : new Uri(current, location);
                if (current.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(current.UserInfo))
                    throw new HttpRequestException("Unsafe update redirect.");
                continue;
            }
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                throw new HttpRequestException("Cysavan update request failed.");
            }
            // The caller owns and must dispose the returned response.
            return response;
        }
        throw new HttpRequestException("Excessive update redirects.");
    }

    private bool IsCysavanReleaseUrl(Uri uri)
        => uri.Scheme == _cysavanOrigin.Scheme
           && uri.Host.Equals(_cysavanOrigin.Host, StringComparison.OrdinalIgnoreCase)
           && uri.Port == _cysavanOrigin.Port
           && uri.AbsolutePath.StartsWith(Program.FeedPath, StringComparison.Ordinal);

    /// <summary>
    /// The timeout is read as minutes. For example 0.25 gives 15 s, 30 gives 1800 s, 100 is clamped
    /// to 3600 s, 0.001 is raised to 1 s, and zero, negative, NaN or infinity fall back to 1800 s.
    /// </summary>
    private static CancellationTokenSource CreateDeadline(
        double timeoutMinutes,
        CancellationToken external)
    {
        var seconds = !double.IsNaN(timeoutMinutes) && !double.IsInfinity(timeoutMinutes) && timeoutMinutes > 0
            ? Math.Clamp(timeoutMinutes * 60, 1, 3600) : 1800;
        // Linked to the caller's token, so either an external cancel or the deadline stops the
        // request.
        var source = CancellationTokenSource.CreateLinkedTokenSource(external);
        source.CancelAfter(TimeSpan.FromSeconds(seconds));
        return source;
    }

    public void Dispose() => _client.Dispose();
}

/// <summary>
/// Entry point and update flow around the PowerShell worker.
/// </summary>
static class Program
{
    private const string CysavanOrigin = "https://releases.example";
    internal const string FeedPath = "/api/v1/releases/YOUR_APP_ID/velopack/windows-x64/";
    /// <summary>
    /// Part of the DPAPI entropy in ReadUpdateToken. Changing it makes previously stored tokens
    /// unreadable.
    /// </summary>
    private const string UpdateTokenEntropySuffix = "selsanor";
    private const string AppDataFolder = "SelsaNor-Cysavan";
    /// <summary>
    /// DPAPI-protected token file inside the per-user AppData folder.
    /// </summary>
    private const string TokenFile = "update-token.bin";

    [STAThread]
    static int Main(string[] args)
    {
        // Diagnostics mode logs to a temp file, turns off startup update checks and replaces the
        // error dialog with a log line.
        bool diagnostics = args.Contains("--diagnostics", StringComparer.OrdinalIgnoreCase);
        try
        {
            if (diagnostics)
                WriteLauncherDiagnostic("Launcher started.");

            // Velopack's startup hook handles first-run and staged updates.
            VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var appDir = AppContext.BaseDirectory;
            var userData = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), AppDataFolder);
            Directory.CreateDirectory(userData);

            // On-demand check from a running app. The worker found here, if any, is closed only
            // when the user applies an update. canRestart reports whether it has already exited.
            if (args.Contains("--check-updates", StringComparer.OrdinalIgnoreCase))
            {
                using var worker = FindMainWorker(args);
                TryUpdate(userData, manual: true,
                    canRestart: worker is null ? null : () => worker.HasExited,
                    closeRunningApp: worker is null ? null : () => CloseMainWorker(worker));
                // This mode never starts the app itself.
                return 0;
            }

            bool checkAtStartup = !diagnostics && !args.Contains("--skip-update", StringComparer.OrdinalIgnoreCase);
            // A release already downloaded and waiting for restart is offered before the app
            // starts.
            bool stagedUpdate = checkAtStartup && HasStagedUpdate();
            Process? backgroundApp = null;
            if (stagedUpdate)
            {
                // openInBackground starts the app lazily. The ??= means it is started at most once
                // however often the dialog asks, and the same process is reused below.
                TryUpdate(userData, manual: false,
                    openInBackground: () => (backgroundApp ??= StartPowerShell(appDir, diagnostics)) is not null,
                    canRestart: () => backgroundApp is null || backgroundApp.HasExited,
                    closeRunningApp: () => CloseMainWorker(backgroundApp));
            }

            // The name is unique per launch. It reaches the worker through
            // SNAPSAVE_STARTUP_READY_EVENT so the worker can signal when it is up.
            string? startupReadyEventName = checkAtStartup && !stagedUpdate
                ? "Local\\Snapsave.StartupReady." + Guid.NewGuid().ToString("N") : null;
            using var readyEvent = startupReadyEventName is null ? null
                : new EventWaitHandle(false, EventResetMode.ManualReset, startupReadyEventName);
            // When update checks are off, the worker is told to skip its own kernel update through
            // skipKernelUpdate.
            using var child = backgroundApp ?? StartPowerShell(appDir, diagnostics, startupReadyEventName, !checkAtStartup);
            if (diagnostics)
                WriteLauncherDiagnostic($"PowerShell worker started: {child is not null}.");
            // No worker means the script could not be started. The launcher exits with 1 and no
            // dialog.
            if (child is null)
                return 1;
            // The update offer appears only after the worker signals ready within the timeout, and
            // only while it is still running.
            if (readyEvent is not null && WaitForStartup(child, readyEvent))
                TryUpdate(userData, manual: false,
                    shouldOffer: () => !child.HasExited,
                    canRestart: () => child.HasExited,
                    openInBackground: () => !child.HasExited,
                    closeRunningApp: () => CloseMainWorker(child));
            child.WaitForExit();
            // Exit code 23 makes the launcher start one more worker with skipKernelUpdate set.
            // That worker's exit code becomes the launcher's, so the loop cannot repeat.
            if (child.ExitCode == KernelUpdatedExitCode)
            {
                using var update = StartPowerShell(appDir, diagnostics, skipKernelUpdate: true);
                if (update is null) return 1;
                update.WaitForExit();
                return update.ExitCode;
            }
            if (diagnostics)
                WriteLauncherDiagnostic($"PowerShell worker exited: {child.ExitCode}.");
            return child.ExitCode;
        }
        catch (Exception exception)
        {
            if (diagnostics)
            {
                // Only the exception type and HResult are logged, not the message.
                WriteLauncherDiagnostic($"{exception.GetType().Name} 0x{exception.HResult:X8}");
                return 1;
            }
            MessageBox.Show("秒存暂时无法启动，请检查安装文件是否完整。", "秒存 Snapsave",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void WriteLauncherDiagnostic(string message)
    {
        try
        {
            // Appends a line with an ISO 8601 local timestamp. IO and access errors are swallowed
            // so logging can never abort startup.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "snapsave-launcher.log"),
                $"{DateTimeOffset.Now:o} {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static bool HasStagedUpdate()
    {
        try
        {
            // Uses the feed URL without a token only to query local state. Any exception is
            // treated as no staged update.
            var manager = new UpdateManager($"{CysavanOrigin}{FeedPath}");
            return manager.UpdatePendingRestart is not null;
        }
        catch
        {
            return false;
        }
    }

    private static bool WaitForStartup(Process child, EventWaitHandle readyEvent)
    {
        var stopwatch = Stopwatch.StartNew();
        // Polls in 100 ms steps so a worker that exits early is noticed without waiting the full
        // 30 seconds.
        while (!child.HasExited && stopwatch.Elapsed < TimeSpan.FromSeconds(30))
            if (readyEvent.WaitOne(100)) return !child.HasExited;
        return false;
    }

    private const string MainWorkerPidArgument = "--main-worker-pid";
    private const string MainWindowTitle = "秒存 SnapSave";
    private const int KernelUpdatedExitCode = 23;

    /// <summary>
    /// Returns a process the caller must dispose, or null. The first --main-worker-pid argument
    /// decides the first step, and the loop stops after it whether or not the process was found.
    /// </summary>
    private static Process? FindMainWorker(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i].Equals(MainWorkerPidArgument, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(args[i + 1], out int processId))
            {
                try
                {
                    var process = Process.GetProcessById(processId);
                    // The PID is accepted only if it still belongs to a process named powershell.
                    // Otherwise that handle is disposed and the window-title search below is used.
                    if (process.ProcessName.Equals("powershell", StringComparison.OrdinalIgnoreCase))
                        return process;
                    process.Dispose();
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
                break;
            }
        // Fallback: any powershell process with a visible main window whose title is exactly
        // MainWindowTitle.
        foreach (var process in Process.GetProcessesByName("powershell"))
        {
            try
            {
                process.Refresh();
                if (process.MainWindowHandle != IntPtr.Zero && process.MainWindowTitle == MainWindowTitle)
                    return process;
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            process.Dispose();
        }
        return null;
    }

    private static bool CloseMainWorker(Process? worker)
    {
        // With nothing to close, the update may go ahead.
        if (worker is null) return true;
        // CloseMainWindow returns before its asynchronous close message is
        // delivered. Retry briefly for a newly opened main window.
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(10))
        {
            try
            {
                // An exit already seen counts as closed even if it happened before this call.
                if (worker.HasExited) return true;
                worker.Refresh();
                // Request the window close, but do not claim success until
                // this exact process exits.
                if (worker.CloseMainWindow()) return worker.WaitForExit(15000);
            }
            catch (InvalidOperationException) { return true; }
            catch (System.ComponentModel.Win32Exception) { return false; }
            // CloseMainWindow returned false because there is no main window yet, so the loop
            // waits and retries until the 10-second limit.
            Thread.Sleep(200);
        }
        // After the retry window, success depends only on whether the process has exited by now.
        try { return worker.HasExited; }
        catch (InvalidOperationException) { return true; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    private static void TryUpdate(
        string userData,
        bool manual,
        Func<bool>? openInBackground = null,
        Func<bool>? canRestart = null,
        Func<bool>? shouldOffer = null,
        Func<bool>? closeRunningApp = null)
    {
        // Named per session, so a manual check and a startup check never show two dialogs.
        // WaitOne(0) does not block, and a second caller simply returns.
        using var checkLock = new Mutex(false, @"Local\Snapsave.CheckUpdates");
        bool locked;
        // An abandoned mutex still grants ownership, so a crashed earlier check does not block
        // updates.
        try { locked = checkLock.WaitOne(0); }
        catch (AbandonedMutexException) { locked = true; }
        if (!locked) return;
        try
        {
                var preferencesPath = Path.Combine(userData, "update-preferences.json");
                var preferences = UpdatePreferences.Read(preferencesPath);
                var token = ReadUpdateToken(userData);
                // Automatic checks without a valid token stay silent. A manual check continues so the
                // dialog can show the license error from check().
                if (token is null && !manual) return;
                var feedBase = new Uri($"{CysavanOrigin}{FeedPath}");
                using var cysavanDownloader = token is null ? null : new CysavanTokenDownloader(feedBase, token);
                var source = new SimpleWebSource(feedBase, cysavanDownloader, 0.25);
                // Sets Velopack's MaximumDeltasBeforeFallback to -1.
                var options = new UpdateOptions { MaximumDeltasBeforeFallback = -1 };
                var manager = new UpdateManager(source, options);
                if (!manager.IsInstalled)
                {
                    if (manual) MessageBox.Show("请运行已安装的秒存来检查更新。", "秒存 更新");
                    return;
                }
                // With auto-check turned off, the automatic path still continues when a release is
                // waiting for restart.
                if (!manual && !preferences.AutoCheck && manager.UpdatePendingRestart is null) return;
                // The automatic path checks synchronously first, so a dialog appears only when there
                // is something to offer. The manual path lets the dialog run the check and show its
                // progress.
                var earlyRelease = manual ? null : manager.CheckForUpdates();
                if (!manual)
                {
                    // Nothing is shown when there is no release, when the release equals the version
                    // the user chose to skip, or when the app has already exited.
                    if (earlyRelease is null || earlyRelease.TargetFullRelease.Version.ToString() == preferences.SkippedVersion
                        || shouldOffer is not null && !shouldOffer()) return;
                }
                string current = manager.CurrentVersion.ToString();
                bool dark = UsesDarkTheme(userData);
                // Writes the current preferences object to the same file it was read from.
                void Save() => preferences.Save(preferencesPath);
                Task<UpdateInfo?> check()
                    => token is null ? Task.FromException<UpdateInfo?>(new InvalidOperationException("An active license is required"))
                        : manager.CheckForUpdatesAsync();
                Func<UpdateInfo, Action<int>, CancellationToken, Task> download =
                    async (release, onProgress, cancel) =>
                    {
                        // Package transfer may be slower than a metadata request.
                        source.Timeout = 30;
                        await manager.DownloadUpdatesAsync(release, onProgress, cancel);
                    };
                // Without a callback the dialog is told the app can never restart in the background.
                Func<bool> canRestartInBackground = canRestart ?? (static () => false);
                using var dialog = new UpdateDialog(current, dark, preferences, Save, check, download, canRestartInBackground,
                    openInBackground, closeRunningApp is not null);
                // The manual path starts a fresh check. The automatic path shows the release already
                // found.
                if (earlyRelease is null) dialog.StartCheck(); else dialog.Offer(earlyRelease);
                dialog.ShowDialog();
                // ApplyRelease is set only when the user chose to install. Closing or declining the
                // dialog leaves it null and nothing more happens.
                if (dialog.ApplyRelease is not null)
                {
                    // The running app must exit before files are replaced. If it will not close,
                    // installation is abandoned with a warning.
                    if (closeRunningApp is not null && !closeRunningApp())
                    {
                        MessageBox.Show("秒存主窗口暂时无法关闭，更新尚未安装。请关闭主窗口后重试。",
                            "秒存 更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Hands the chosen release to Velopack to apply and restart the app.
                    manager.ApplyUpdatesAndRestart(dialog.ApplyRelease);
                }
        }
        catch
        {
            // Automatic checks fail silently. Only a manual check shows a warning.
            if (manual) MessageBox.Show("检查更新失败，请稍后重试。", "秒存 更新",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { checkLock.ReleaseMutex(); }
    }

    private static bool UsesDarkTheme(string userData)
    {
        try
        {
            // Any missing file, invalid JSON or non-string Theme falls back to the light theme.
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(userData, "settings.json")));
            return document.RootElement.TryGetProperty("Theme", out var theme)
                && theme.GetString() == "dark";
        }
        catch
        {
            return false;
        }
    }

    private static string? ReadUpdateToken(string userData)
    {
        try
        {
            var protectedBytes = File.ReadAllBytes(Path.Combine(userData, TokenFile));
            // Files under 16 bytes or over 16 KiB are rejected before decryption is attempted.
            if (protectedBytes.Length is < 16 or > 16 * 1024) return null;
            // The entropy must match the bytes used when the token was written, and it includes
            // the origin. A different CysavanOrigin makes existing files fail to decrypt and
            // return null.
            byte[] entropy = Encoding.UTF8.GetBytes(
                $"Snapsave-UpdateFeed-v1|{CysavanOrigin}|{UpdateTokenEntropySuffix}");
            // CurrentUser scope means only the same Windows user can decrypt the file.
            byte[] payload = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
            using var document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 4 });
            if (!document.RootElement.TryGetProperty("token", out var value)
                || value.ValueKind != JsonValueKind.String)
                return null;
            string? token = value.GetString();
            // This only prevents short-lived automatic checks from obviously
            // offering an expired token. The feed response decides entitlement.
            return !string.IsNullOrWhiteSpace(token) && token.Length <= 8192 && IsTokenUnexpired(token)
                ? token : null;
        }
        catch
        {
            return null;
        }
    }

    internal static bool IsTokenUnexpired(string token)
    {
        try
        {
            // The token is a base64url payload and a signature; the payload
            // holds the expiry as Unix seconds.
            var parts = token.Split('.');
            // Requires exactly two dot-separated parts, a non-empty payload and a second part of
            // exactly 86 characters.
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length != 86)
                return false;
            // Converts base64url to standard base64.
            string encoded = parts[0].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four. A length of 10 becomes 12 with two '=' characters, while
            // 12 stays unchanged.
            encoded = encoded.PadRight((encoded.Length + 3) / 4 * 4, '=');
            byte[] payload = Convert.FromBase64String(encoded);
            using var document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 8 });
            // Needs an integer exp more than 30 seconds ahead. With now at 1000000, exp 1000030 is
            // rejected and 1000031 is accepted. Any parse error also returns false.
            return document.RootElement.TryGetProperty("exp", out var expiry)
                   && expiry.TryGetInt64(out long unix)
                   && unix > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30;
        }
        catch
        {
            return false;
        }
    }

    private static Process? StartPowerShell(
        string appDir,
        bool diagnostics,
        string? readyEventName = null,
        bool skipKernelUpdate = false)
    {
        // Used only when ProtectedSources.IsEmbedded is false.
        var fallbackScript = Path.Combine(appDir, "startup.ps1");
        string system32 = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.Windows), "System32");
        string powershellDir = Path.Combine(system32, @"WindowsPowerShell\v1.0");
        // Starts Windows PowerShell by its full System32 path, so a powershell.exe found earlier
        // on PATH is not used.
        var start = new ProcessStartInfo(Path.Combine(powershellDir, "powershell.exe"))
        {
            WorkingDirectory = appDir,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Puts the system module folder first and keeps the inherited PSModulePath after it, or an
        // empty string when none is set.
        start.Environment["PSModulePath"] =
            Path.Combine(powershellDir, "Modules") + Path.PathSeparator +
            (start.Environment.TryGetValue("PSModulePath", out var current) ? current : "");
        start.Environment["SNAPSAVE_LAUNCHER_MANAGED"] = "1";
        if (skipKernelUpdate) start.Environment["SNAPSAVE_SKIP_KERNEL_UPDATE"] = "1";
        if (readyEventName is not null) start.Environment["SNAPSAVE_STARTUP_READY_EVENT"] = readyEventName;
        foreach (string argument in new[] { "-NoLogo", "-NoProfile", "-STA" })
            start.ArgumentList.Add(argument);
        // When ProtectedSources.IsEmbedded is true, the prepared start info goes to
        // ProtectedSources.Start and startup.ps1 is not needed.
        if (ProtectedSources.IsEmbedded)
            return ProtectedSources.Start(start, diagnostics);
        // A missing script returns null, which Main turns into exit code 1.
        if (!File.Exists(fallbackScript)) return null;
        foreach (string argument in new[] { "-ExecutionPolicy", "Bypass", "-File", fallbackScript })
            start.ArgumentList.Add(argument);
        // Added after -File, so PowerShell passes -Diagnostics to the script as its own parameter.
        if (diagnostics) start.ArgumentList.Add("-Diagnostics");
        return Process.Start(start);
    }
}
