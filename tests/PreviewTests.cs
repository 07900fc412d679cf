/*
 * Checks the HTML preview path in two ways: convertToPdf through the dispatcher with a real
 * PreviewService, and the content decoder on its own. A4_NGANG paper must give a landscape page,
 * the default a portrait one, and empty content is refused. The decoder accepts zlib-compressed
 * base64, plain base64 or raw markup, and refuses content over its size cap.
 */
using System.Text;
using EvvoFen.Preview;
using iTextSharp.text.pdf;
using Xunit;

namespace EvvoFen.Tests;

public class PreviewTests
{
    [Fact]
    public void ConvertToPdf_RendersHtmlAtThePaperSize_AndRefusesEmptyContent()
    {
        using var preview = new PreviewService(null);
        var dispatcher = TestSupport.Dispatcher(preview: preview);
        const string html = "<html><body><h1>Hoa don 42</h1></body></html>";

        var portrait = TestSupport.Send(dispatcher, new { AppCode = "IHD", SvcName = "convertToPdf", Data = new { Content = TestSupport.ZlibBase64(html) } });
        var landscape = TestSupport.Send(dispatcher, new { AppCode = "IHD", SvcName = "convertToPdf", Data = new { Content = TestSupport.ZlibBase64(html), paper_size = "A4_NGANG" } });
        var empty = TestSupport.Send(dispatcher, new { AppCode = "IHD", SvcName = "convertToPdf", Data = new { Content = "" } });

        Assert.Equal("success", (string?)portrait["status"]);
        // Orientation is read from page 1 of each returned PDF, rotation included.
        var portraitPage = new PdfReader(Convert.FromBase64String((string)portrait["data"]!["Content"]!)).GetPageSizeWithRotation(1);
        var landscapePage = new PdfReader(Convert.FromBase64String((string)landscape["data"]!["Content"]!)).GetPageSizeWithRotation(1);
        Assert.True(portraitPage.Height > portraitPage.Width);
        Assert.True(landscapePage.Width > landscapePage.Height);
        Assert.Equal("error", (string?)empty["status"]);
        Assert.Equal("Không tìm thấy file", (string?)empty["description"]);
    }

    [Fact]
    public void HtmlContent_IsDecodedFromZlibBase64PlainBase64OrRawMarkup_UnderTheCap()
    {
        const string html = "<p>Hóa đơn</p>";
        var plain = Convert.ToBase64String(Encoding.UTF8.GetBytes(html));

        // A cap of 1024 is large enough for every form of this short fragment.
        Assert.Equal(html, PreviewService.DecodeHtmlContent(TestSupport.ZlibBase64(html), 1024));
        Assert.Equal(html, PreviewService.DecodeHtmlContent(plain, 1024));
        Assert.Equal(html, PreviewService.DecodeHtmlContent(html, 1024));
        // Past the cap the content is refused, not read again as plain base64.
        Assert.Throws<InvalidOperationException>(() => PreviewService.DecodeHtmlContent(TestSupport.ZlibBase64(html), 4));
    }
}
