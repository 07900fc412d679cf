/*
 * Test helpers: StubHandler stands in for HTTP, recording each request body and replying through a
 * supplied function. TestSupport builds a ProtocolDispatcher with default or injected handlers,
 * sends JSON requests through it, and makes zlib-compressed and PDF payloads as Base64 strings.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EvvoFen.Host;
using EvvoFen.Preview;
using EvvoFen.Protocol;
using EvvoFen.Signing;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;

namespace EvvoFen.Tests;

/// <summary>HttpMessageHandler that records request bodies and answers through the given function.</summary>
internal sealed class StubHandler : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;
    public readonly List<string> Bodies = new();

    public StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) => _answer = answer;

    public static StubHandler Json(string body) => new(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Bodies are read before the answer function runs. The lock keeps concurrent sends from
        // corrupting the shared list.
        if (request.Content != null)
        {
            var body = await request.Content.ReadAsStringAsync();
            lock (Bodies) Bodies.Add(body);
        }
        return _answer(request);
    }
}

internal static class TestSupport
{
    public const string Taxcode = "0101234567";

    public static X509Certificate2 LoadCert(string name)
        => new(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name)), "evvofen", X509KeyStorageFlags.Exportable);

    /// <summary>The dispatcher joined as Program joins it, with the given handlers where a test needs its own.</summary>
    public static ProtocolDispatcher Dispatcher(ISigningHandler? signing = null, ICertificateHandler? certificates = null,
        IInvoiceIntegrationHandler? invoice = null, IPreviewHandler? preview = null)
    {
        // Certificates come only from data/test-cert.pfx in the test output folder. The selector
        // takes the first entry, so no UI is shown.
        var certService = new CertificateService(storeReader: () => new[] { LoadCert("test-cert.pfx") }, uiSelector: list => list[0]);
        return new ProtocolDispatcher(signing ?? new SigningService(certService), certificates ?? certService,
            preview ?? new PreviewService(null), new StartAppRunner(), invoice ?? new NotImplementedInvoiceIntegrationHandler());
    }

    /// <summary>
    /// The request object is serialized to JSON and handed to Dispatch with the path, and the reply
    /// is parsed back into a JObject.
    /// </summary>
    public static JObject Send(ProtocolDispatcher dispatcher, object request, string path = "/")
        => JObject.Parse(dispatcher.Dispatch(Newtonsoft.Json.JsonConvert.SerializeObject(request), path)!);

    public static string ZlibBase64(string text)
    {
        var raw = Encoding.UTF8.GetBytes(text);
        using var ms = new MemoryStream();
        // These two bytes form the zlib header. A raw deflate body follows, then a big-endian
        // Adler-32 trailer.
        ms.WriteByte(0x78);
        ms.WriteByte(0x9C);
        // leaveOpen keeps ms usable after the deflate stream is disposed, and that disposal
        // flushes the final block before the trailer is written.
        using (var deflate = new DeflateStream(ms, CompressionMode.Compress, true)) deflate.Write(raw, 0, raw.Length);
        uint a = 1, b = 0;
        // Adler-32 works modulo 65521. For the text "a" (byte 97), a becomes 98 and b becomes 98,
        // so adler is 0x00620062.
        foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
        var adler = (b << 16) | a;
        ms.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
        return Convert.ToBase64String(ms.ToArray());
    }

    public static string PdfBase64(int pages)
    {
        using var ms = new MemoryStream();
        var document = new Document(PageSize.A4);
        PdfWriter.GetInstance(document, ms);
        document.Open();
        for (var i = 1; i <= pages; i++)
        {
            // A new page is started only from the second page on, so the file has exactly the
            // requested number of pages.
            if (i > 1) document.NewPage();
            document.Add(new Paragraph("Hoa don trang " + i));
        }
        // The document must be closed before ToArray so the finished PDF is in the stream.
        document.Close();
        return Convert.ToBase64String(ms.ToArray());
    }
}
