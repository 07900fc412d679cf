namespace EvvoFen.Signing
{
    /// <summary>
    /// Digest family selectable for the XMLDSig path. The numeric ordering mirrors `PdfHashAlgorithm`
    /// (sha256 = 0, sha1 = 1).
    /// </summary>
    public enum XmlHashAlgorithm
    {
        /// <summary>
        /// Declaration order fixes the numeric values and must match PdfHashAlgorithm.
        /// </summary>
        Sha256,
        Sha1
    }
}
