namespace EvvoFen.Signing
{
    /// <summary>
    /// Digest family selectable for the PDF signing path (sha256 = 0, sha1 = 1).
    /// </summary>
    public enum PdfHashAlgorithm
    {
        /// <summary>
        /// Declaration order fixes the numeric values. XmlHashAlgorithm depends on the same order.
        /// </summary>
        Sha256,
        Sha1
    }
}
