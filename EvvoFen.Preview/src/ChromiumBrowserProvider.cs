/*
 * Creates one headless Chromium browser on first request and gives the same instance to every
 * later caller until it is disposed. The first call downloads the pinned revision through the
 * fetcher and launches it from the fetched executable path. A one-slot semaphore makes sure
 * concurrent first callers start only one browser.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PuppeteerSharp;

namespace EvvoFen.Preview;

/// <summary>
/// Launches (and lazily downloads) a pinned Chromium revision for HTML-to-PDF rendering.
/// </summary>
public sealed class ChromiumBrowserProvider : IBrowserProvider, IAsyncDisposable
{
    public const string PinnedRevision = "1069273";
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IBrowser? _browser;

    public async Task<IBrowser> GetBrowserAsync()
    {
        // Once a browser exists, this fast path returns it without waiting on the semaphore.
        if (_browser != null) return _browser;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again under the gate, because a caller that waited here may find another
            // caller has already launched the browser.
            if (_browser != null) return _browser;
            var fetcher = new BrowserFetcher(SupportedBrowser.Chromium);
            await fetcher.DownloadAsync(PinnedRevision).ConfigureAwait(false);
            var exe = fetcher.GetExecutablePath(PinnedRevision);
            var opts = new LaunchOptions { Headless = true, ExecutablePath = exe };
            _browser = await Puppeteer.LaunchAsync(opts).ConfigureAwait(false);
            return _browser;
        }
        finally
        {
            // Released in finally so that a failed download or launch leaves the gate usable;
            // _browser stays null, so the next call tries again.
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_browser != null)
        {
            await _browser.CloseAsync().ConfigureAwait(false);
            // Cleared after closing so the closed browser is never returned again.
            _browser = null;
        }
        _gate.Dispose();
    }
}
