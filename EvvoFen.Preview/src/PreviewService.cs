/*
 * Handles preview requests, where only ConvertToPdf does any work and the other two actions return
 * fixed error results. A conversion decodes the content, tries zlib-compressed base64 first, then
 * plain base64, then the raw text, and renders the result in a new page of the provider's shared
 * browser. It returns the PDF bytes as base64. The asynchronous rendering is waited on
 * synchronously. Decompressed output is capped, and ConvertToPdf reports going over the cap, or
 * any other failure, with the same description used for missing content.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using EvvoFen.Contracts;
using EvvoFen.Protocol;

namespace EvvoFen.Preview;

/// <summary>
/// Preview actions: ConvertToPdf renders HTML content to a base64 PDF;
/// ViewInvoice and PrintFileHtml are not supported and return an error.
/// </summary>
public sealed class PreviewService : IPreviewHandler, IDisposable
{
    private const string FileNotFoundDescription = "Không tìm thấy file";

    private readonly IBrowserProvider _browserProvider;

    public PreviewService(
        IBrowserProvider? browserProvider = null)
    {
        // Without an injected provider the service creates its own. Dispose closes whichever
        // provider it holds when that provider is async-disposable, including an injected one.
        _browserProvider = browserProvider ?? new ChromiumBrowserProvider();
    }

    public HandlerResult ViewInvoice(objFile data, string appCode, string svcName)
    {
        return new HandlerResult(StatusApi.Error, ErrorMessages.ViewInvoiceNotSupported, null, null);
    }

    public HandlerResult PrintFileHtml(string svcName, objFile data)
    {
        return new HandlerResult(StatusApi.Error, ErrorMessages.PrintFileHtmlNotSupported, null, null);
    }

    public HandlerResult ConvertToPdf(objFile data, string appCode, string svcName)
    {
        // Null data or empty content fails here, before the browser is started.
        if (data == null || string.IsNullOrEmpty(data.Content))
        {
            return new HandlerResult(StatusApi.Error, FileNotFoundDescription, null, null);
        }
        try
        {
            var output = ConvertHtmlToPdfBase64(data.Content, data.paper_size);
            return new HandlerResult(StatusApi.Success, "", new objOuput { Content = output }, null);
        }
        catch
        {
            // Any failure ends here, whether it comes from decoding over the cap, launching the
            // browser or rendering. The exception detail is discarded.
            return new HandlerResult(StatusApi.Error, FileNotFoundDescription, null, null);
        }
    }

    public void Dispose()
    {
        if (_browserProvider is IAsyncDisposable asyncDisposable)
        {
            // Blocks on the asynchronous disposal because IDisposable.Dispose is synchronous.
            asyncDisposable.DisposeAsync().GetAwaiter().GetResult();
        }
    }

    private string ConvertHtmlToPdfBase64(string? content, string? paperSize)
    {
        var html = DecodeHtmlContent(content);
        return RenderHtmlToPdfBase64Async(html, paperSize).GetAwaiter().GetResult();
    }

    private async Task<string> RenderHtmlToPdfBase64Async(string html, string? paperSize)
    {
        var browser = await _browserProvider.GetBrowserAsync().ConfigureAwait(false);
        // Each conversion gets its own page, which is closed in finally so a failed render does
        // not leave pages open in the shared browser.
        var page = await browser.NewPageAsync().ConfigureAwait(false);
        try
        {
            await page.SetContentAsync(html).ConfigureAwait(false);
            var pdfBytes = await page.PdfDataAsync(PdfOptionsFactory.Create(paperSize)).ConfigureAwait(false);
            return Convert.ToBase64String(pdfBytes);
        }
        finally
        {
            await page.CloseAsync().ConfigureAwait(false);
        }
    }

    internal const long MaxDecompressedBytes = 100 * 1024 * 1024; // 100 MB

    /// <summary>
    /// Content arrives base64(zlib(utf8 html)); fall back to plain base64(utf8 html),
    /// then to the raw string (renderer treats it as markup).
    /// </summary>
    private static string DecodeHtmlContent(string? content)
        => DecodeHtmlContent(content, MaxDecompressedBytes);

    /// <summary>
    /// The cap is a parameter so it can differ from MaxDecompressedBytes.
    /// </summary>
    internal static string DecodeHtmlContent(string? content, long maxBytes)
    {
        try
        {
            // Any failure here but exceeding the cap drops to the plain base64 fallback.
            using var ms = new MemoryStream(Convert.FromBase64String(content!));
            using var zlib = new ZLibStream(ms, CompressionMode.Decompress);
            return ReadAllTextCapped(zlib, maxBytes, Encoding.UTF8);
        }
        catch (InvalidOperationException)
        {
            // Rethrown so the general catch below cannot turn going over the cap into a fallback;
            // ReadAllTextCapped raises this type when the cap is exceeded.
            throw;
        }
        catch
        {
            try
            {
                // Covers content that is valid base64 but not zlib data.
                var bytes = Convert.FromBase64String(content!);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                // Text such as "<p>hi</p>" is not valid base64 because of '<', so both decodes
                // throw and the text is returned unchanged.
                return content!;
            }
        }
    }

    private static string ReadAllTextCapped(Stream stream, long maxBytes, Encoding encoding)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            total += read;
            // The total is checked before writing, so the buffer never holds more than maxBytes.
            // With a cap of 100, a first read of 81920 bytes already throws.
            if (total > maxBytes)
                throw new InvalidOperationException("Dữ liệu giải nén vượt giới hạn cho phép.");
            ms.Write(buffer, 0, read);
        }
        // The stream is rewound so the reader starts at the first decompressed byte.
        ms.Position = 0;
        using var sr = new StreamReader(ms, encoding);
        return sr.ReadToEnd();
    }
}
