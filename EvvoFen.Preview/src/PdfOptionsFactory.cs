using PuppeteerSharp;
using PuppeteerSharp.Media;

namespace EvvoFen.Preview;

/// <summary>
/// Maps paper sizes to PuppeteerSharp PDF options:
///   A4_NGANG -> A4 landscape, A5_NGANG -> A5 landscape, anything else -> A4 portrait;
///   background printed, zero margins.
/// </summary>
public static class PdfOptionsFactory
{
    public static PdfOptions Create(string? paperSize)
    {
        // Matching is exact and case-sensitive; null, empty or unknown sizes all fall to A4
        // portrait.
        var (format, landscape) = paperSize switch
        {
            "A4_NGANG" => (PaperFormat.A4, true),
            "A5_NGANG" => (PaperFormat.A5, true),
            _ => (PaperFormat.A4, false),
        };

        // Zero margins and printed backgrounds leave page layout entirely to the HTML's own CSS.
        return new PdfOptions
        {
            Format = format,
            Landscape = landscape,
            PrintBackground = true,
            MarginOptions = new MarginOptions
            {
                Top = "0px",
                Bottom = "0px",
                Left = "0px",
                Right = "0px"
            }
        };
    }
}
