using System.Threading.Tasks;
using PuppeteerSharp;

namespace EvvoFen.Preview;

/// <summary>
/// Lazily provides a headless Chromium instance for HTML-to-PDF rendering.
/// </summary>
public interface IBrowserProvider
{
    /// <summary>
    /// Implementations may return one shared instance to all callers.
    /// </summary>
    Task<IBrowser> GetBrowserAsync();
}
