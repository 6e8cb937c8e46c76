/*
 * Tests the token-carrying downloader against an in-memory HttpMessageHandler whose reply depends
 * only on the URL, with the downloader built on Feed and the token "token". The tests check where
 * the token travels, how redirects, response size and text decoding are limited, how DownloadFile
 * reports progress and removes its file when cancelled, and which feed bases the constructor
 * accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Snapsave.Launcher.Tests;

public class CysavanTokenDownloaderTests
{
    private const string Feed = "https://releases.example" + Program.FeedPath;

    /// <summary>
    /// Answers each request from a function and records the URL with the token header it carried.
    /// </summary>
    private sealed class FakeServer : HttpMessageHandler
    {
        private readonly Func<Uri, HttpResponseMessage> _respond;
        /// <summary>
        /// Each request in order, with its X-License-Token values joined by commas, or null when
        /// the header is absent.
        /// </summary>
        internal readonly List<(string Url, string? Token)> Seen = new();

        internal FakeServer(Func<Uri, HttpResponseMessage> respond) => _respond = respond;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Seen.Add((request.RequestUri!.ToString(),
                request.Headers.TryGetValues("X-License-Token", out var values) ? string.Join(",", values) : null));
            return Task.FromResult(_respond(request.RequestUri));
        }
    }

    private static HttpResponseMessage Body(byte[] bytes) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };

    private static HttpResponseMessage Redirect(string location)
        => new(HttpStatusCode.Redirect) { Headers = { Location = new Uri(location, UriKind.RelativeOrAbsolute) } };

    private static CysavanTokenDownloader Downloader(FakeServer server) => new(new Uri(Feed), "token", server);

    [Fact]
    public async Task TokenGoesOnlyToTheFeedPathOnTheFeedOrigin()
    {
        // "first" redirects to the relative "second", which resolves under the feed path, and
        // "second" redirects to another host; every other path answers "ok".
        var server = new FakeServer(url => url.AbsolutePath switch
        {
            var path when path.EndsWith("/first") => Redirect("second"),
            var path when path.EndsWith("/second") => Redirect("https://cdn.example/package"),
            _ => Body(new byte[] { (byte)'o', (byte)'k' })
        });
        using var downloader = Downloader(server);

        // The caller's own X-License-Token is not passed on: the server sees only the downloader's
        // "token".
        Assert.Equal("ok", await downloader.DownloadString(Feed + "releases.win.json",
            new Dictionary<string, string> { ["X-License-Token"] = "caller", ["Accept"] = "*/*" }));
        await downloader.DownloadBytes("https://releases.example/api/v1/other");
        await downloader.DownloadBytes(Feed + "first");

        // The token goes with feed URLs, including one reached by a relative redirect, and is left
        // off both a different path on the feed host and the other host the redirect leads to.
        Assert.Equal(new (string, string?)[]
        {
            (Feed + "releases.win.json", "token"),
            ("https://releases.example/api/v1/other", null),
            (Feed + "first", "token"),
            (Feed + "second", "token"),
            ("https://cdn.example/package", null)
        }, server.Seen);
    }

    [Fact]
    public async Task UnsafeOrExcessiveRedirectsFail()
    {
        // A redirect from https down to http is refused with an HttpRequestException.
        using var toHttp = Downloader(new FakeServer(_ => Redirect("http://releases.example" + Program.FeedPath)));
        await Assert.ThrowsAsync<HttpRequestException>(() => toHttp.DownloadBytes(Feed + "a"));

        var loop = new FakeServer(_ => Redirect(Feed + "again"));
        using var looping = Downloader(loop);
        await Assert.ThrowsAsync<HttpRequestException>(() => looping.DownloadBytes(Feed + "a"));
        // Six requests are made, the first plus five followed redirects, before the next redirect
        // is refused.
        Assert.Equal(6, loop.Seen.Count);
    }

    [Fact]
    public async Task OversizedOrCorruptFeedsFail()
    {
        // One byte over 16 MiB (16,777,217 bytes) is refused when Content-Length declares it, and
        // again below with the header removed, so the limit also holds while reading.
        var oversized = new byte[16 * 1024 * 1024 + 1];
        using var declared = Downloader(new FakeServer(_ => Body(oversized)));
        await Assert.ThrowsAsync<HttpRequestException>(() => declared.DownloadBytes(Feed + "releases.win.json"));

        using var undeclared = Downloader(new FakeServer(_ =>
        {
            var response = Body(oversized);
            response.Content.Headers.ContentLength = null;
            return response;
        }));
        await Assert.ThrowsAsync<HttpRequestException>(() => undeclared.DownloadBytes(Feed + "releases.win.json"));

        using var corrupt = Downloader(new FakeServer(_ => Body(new byte[] { 0xC3, 0x28 })));
        // 0xC3 starts a two-byte UTF-8 sequence but 0x28 is no continuation byte, so decoding
        // fails; ThrowsAnyAsync also accepts types derived from ArgumentException.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => corrupt.DownloadString(Feed + "releases.win.json"));
    }

    [Fact]
    public async Task DownloadFileReportsProgressAndDeletesAPartialFile()
    {
        var package = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        using var downloader = Downloader(new FakeServer(_ => Body(package)));
        // A fresh folder under the temp path that does not exist yet; the first download
        // succeeding shows that DownloadFile creates it.
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "package.nupkg");

        var reported = new List<int>();
        await downloader.DownloadFile(Feed + "package.nupkg", target, reported.Add);
        Assert.Equal(package, File.ReadAllBytes(target));
        Assert.Equal(100, reported.Last());

        // Cancelled after the first chunk is written, so the file is left part-way.
        using var cancel = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            downloader.DownloadFile(Feed + "package.nupkg", target, _ => cancel.Cancel(), cancelToken: cancel.Token));
        // The same target path held the full file from the first download, so its absence shows
        // that a cancelled download removes the file rather than leaving old or partial bytes.
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void OnlyTheFixedFeedBaseIsAccepted()
    {
        // Each base differs from Feed in one part: the scheme, host, port, user info, path or
        // query.
        foreach (var feedBase in new[]
        {
            "http://releases.example" + Program.FeedPath,
            "https://other.example" + Program.FeedPath,
            "https://releases.example:8443" + Program.FeedPath,
            "https://user@releases.example" + Program.FeedPath,
            "https://releases.example/api/v1/",
            Feed + "?channel=beta"
        })
            Assert.Throws<ArgumentException>(() => new CysavanTokenDownloader(new Uri(feedBase), "token"));
    }
}
