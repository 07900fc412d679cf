using System;

namespace EvvoFen.Signing;

/// <summary>
/// Input of the XML signature: NodeSign decides by content (HSoThueDTu /
/// DKyThueDTu, case-insensitive, marks a tax-declaration document) and
/// SigningTime is the resolved signing instant.
/// </summary>
public sealed class XmlSignOptions
{
    /// <summary>
    /// Identifier of the signer.
    /// </summary>
    public string? IdSigner { get; set; }

    /// <summary>
    /// Externally resolved signing instant.
    /// </summary>
    public DateTime SigningTime { get; set; }

    /// <summary>
    /// Digest of the XML signature.
    /// </summary>
    public XmlHashAlgorithm HashAlgorithm { get; set; }

    /// <summary>
    /// True when NodeSign contains HSoThueDTu or DKyThueDTu (case-insensitive).
    /// </summary>
    public bool IsTvan => NodeSign is not null
        && (NodeSign.IndexOf("HSoThueDTu", StringComparison.OrdinalIgnoreCase) >= 0
            || NodeSign.IndexOf("DKyThueDTu", StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// Node to sign; defaults to "".
    /// </summary>
    public string NodeSign { get; set; } = "";
}
