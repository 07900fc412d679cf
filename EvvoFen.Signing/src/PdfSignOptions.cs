namespace EvvoFen.Signing;

/// <summary>
/// Input for the options-based PDF signature.
/// </summary>
public sealed class PdfSignOptions
{
    /// <summary>Resolved signing instant (stamped verbatim as SignDate).</summary>
    public System.DateTime SigningTime { get; set; } = System.DateTime.Now;

    /// <summary>Visible appearance over the page rectangle.</summary>
    public bool Visible { get; set; } = true;

    /// <summary>1-based page where the appearance is drawn.</summary>
    public int Page { get; set; } = 1;

    /// <summary>
    /// PDF points, from lower-left (Llx, Lly) to upper-right (Urx, Ury). The defaults give a 210 ×
    /// 35 box at (20, 20), the same size as the alignment boxes of the objFile path. Used only when
    /// Visible.
    /// </summary>
    public float Llx { get; set; } = 20f;

    public float Lly { get; set; } = 20f;

    public float Urx { get; set; } = 230f;

    public float Ury { get; set; } = 55f;

    /// <summary>Digest of the PDF signature (SHA-256/SHA-1).</summary>
    public PdfHashAlgorithm HashAlgorithm { get; set; }

    /// <summary>
    /// Optional signature reason. Left at null, /Reason is omitted.
    /// </summary>
    public string? Reason { get; set; }

    /// <summary>Appearance text signer: "Ký bởi: {SignedBy}\nNgày ký…".</summary>
    public string? SignedBy { get; set; }

    /// <summary>Optional signer location.</summary>
    public string? Location { get; set; }
}
