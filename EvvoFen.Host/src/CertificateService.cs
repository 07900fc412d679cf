using System.Text.RegularExpressions;
using EvvoFen.Contracts;
using EvvoFen.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvvoFen.Host;

/// <summary>
/// Triển khai <see cref="ICertificateProvider"/>: liệt kê certificate từ Windows Cert Store
/// (<c>CurrentUser\My</c> — Token USB/HSM đã cắm driver), cache cert đã chọn 12h cho session hiện tại,
/// và handler cho command <c>getCertificate</c>.
/// </summary>
/// <remarks>
/// Lúc ký gọi <see cref="SelectForSigning"/>. Nếu trúng cache
/// (cùng SerialNumber, chưa quá 12h) → không hiện dialog; ngược lại → hiện dialog như <c>getCertificate</c>.
/// Cache nằm trong RAM — restart host là mất, lần ký đầu sau đó sẽ hiện dialog lại.
/// </remarks>
public sealed class CertificateService : ICertificateProvider, ICertificateHandler
{
    /// <summary>
    /// How long a remembered signing certificate is reused before the dialog is shown again.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(12);

    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Store reading, the dialog and the clock can be replaced, so the logic below runs without a
    /// Windows store or UI.
    /// </summary>
    private readonly Func<IReadOnlyList<X509Certificate2>> _storeReader;
    private readonly Func<IReadOnlyList<X509Certificate2>, X509Certificate2?> _uiSelector;
    private readonly ILogger<CertificateService> _logger;

    /// <summary>
    /// Only RememberSigningCertificate sets this. SelectForSigning never caches the dialog result,
    /// so the caller must remember the cert after it signs.
    /// </summary>
    private X509Certificate2? _cachedCert;
    private DateTime _cachedAt = DateTime.MinValue;

    public CertificateService(
        Func<DateTime>? clock = null,
        Func<IReadOnlyList<X509Certificate2>>? storeReader = null,
        Func<IReadOnlyList<X509Certificate2>, X509Certificate2?>? uiSelector = null,
        ILogger<CertificateService>? logger = null)
    {
        _clock = clock ?? (() => DateTime.Now);
        _storeReader = storeReader ?? ReadStoreCertificates;
        _uiSelector = uiSelector ?? ShowSelectCertificateDialog;
        _logger = logger ?? NullLogger<CertificateService>.Instance;
    }

    // === ICertificateProvider ===

    public IReadOnlyList<X509Certificate2> GetAvailableCertificates()
        => FilterHardwareCertificates(_storeReader());

    public X509Certificate2? SelectForSigning(
        IReadOnlyList<X509Certificate2> selections)
    {
        var now = _clock();
        // A cache hit needs three things: a remembered cert, an age of at most 12h (exactly 12h
        // still counts), and a cert with the same serial still in the offered list. Anything else
        // falls through to the dialog.
        if (_cachedCert != null && _cachedAt + CacheDuration >= now
            && GetBySerial(selections, _cachedCert.SerialNumber) != null)
        {
            // Trúng cache 12h, cert vẫn còn trong Store → ký thẳng, không hiện dialog
            return _cachedCert;
        }
        // Null means nothing was picked.
        return _uiSelector(selections);
    }

    public void RememberSigningCertificate(X509Certificate2 cert)
    {
        _cachedCert = cert;
        // Uses the injected clock, so the 12h window is measured with the same time source as the
        // check.
        _cachedAt = _clock();
    }

    public void InvalidateSigningCache()
    {
        _cachedCert = null;
        _cachedAt = DateTime.MinValue;
    }

    // === ICertificateHandler ===

    /// <summary>
    /// Handler command <c>getCertificate</c>. Tham số <c>svcName</c> hiện không được dùng.
    /// </summary>
    public HandlerResult GetCertificate(string svcName)
    {
        IReadOnlyList<X509Certificate2> selections;
        try
        {
            selections = GetAvailableCertificates();
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, new EventId(0, SignLogReasons.CertError), ex, "[Cert][{ReasonCode}]", SignLogReasons.CertError);
            // A store read failure returns the same error as a cancelled selection.
            return new HandlerResult(StatusApi.Error, ErrorMessages.NoCertificateSelected, null, null);
        }

        // An empty list is only logged. The dialog still opens, and the call ends with
        // NoCertificateSelected unless something is picked.
        if (selections.Count == 0)
        {
            _logger.Log(LogLevel.Warning, new EventId(0, SignLogReasons.CertNotFound), "[Cert][{ReasonCode}]", SignLogReasons.CertNotFound);
        }

        // This command always shows the dialog and never reads or updates the signing cache.
        var selected = _uiSelector(selections);
        if (selected == null)
            return new HandlerResult(StatusApi.Error, ErrorMessages.NoCertificateSelected, null, null);

        return new HandlerResult(StatusApi.Success, "", null, BuildChungThu(selected));
    }

    // === Pure logic — test được không cần Windows Store ===

    /// <summary>Giữ lại cert hardware (private key trên HSM/smartcard, CSP/Key Storage provider). Không có cert nào thì giữ nguyên list.</summary>
    internal static IReadOnlyList<X509Certificate2> FilterHardwareCertificates(
        IReadOnlyList<X509Certificate2> storeCertificates)
    {
        var hardware = new List<X509Certificate2>();
        try
        {
            foreach (var cert in storeCertificates)
            {
                // Certificates without a private key cannot sign and are never kept as hardware.
                if (!cert.HasPrivateKey) continue;
                try
                {
                    if (IsHardwareCertificate(cert)) hardware.Add(cert);
                }
                catch
                {
                    // 1 cert lỗi → skip riêng cert đó
                }
            }
        }
        catch
        {
            // If enumeration itself throws, fall back to every certificate that has a private key.
            hardware.Clear();
            foreach (var cert in storeCertificates)
                if (cert.HasPrivateKey) hardware.Add(cert);
        }
        // If no certificate qualifies as hardware, the whole input is returned unfiltered,
        // including certificates without a private key.
        return hardware.Count > 0 ? hardware : storeCertificates;
    }

    private static bool IsHardwareCertificate(X509Certificate2 cert)
    {
        // Returns null for non-RSA keys, which then match neither branch and count as not
        // hardware. The using disposes the key object opened for the check.
        using var rsa = cert.GetRSAPrivateKey();
        // CSP keys report the hardware flag directly. CNG keys count only when the smart card key
        // storage provider holds them.
        return rsa is System.Security.Cryptography.RSACryptoServiceProvider csp
            ? csp.CspKeyContainerInfo.HardwareDevice
            : rsa is System.Security.Cryptography.RSACng cng && cng.Key.Provider?.Provider == "Microsoft Smart Card Key Storage Provider";
    }

    internal static X509Certificate2? GetBySerial(
        IReadOnlyList<X509Certificate2> certs, string? serialNumber)
    {
        // A null serial is treated as empty. The comparison trims and ignores case, and the first
        // match wins.
        var target = (serialNumber ?? "").Trim();
        foreach (var cert in certs)
        {
            if (string.Equals(target, (cert.SerialNumber ?? "").Trim(), StringComparison.InvariantCultureIgnoreCase))
                return cert;
        }
        return null;
    }

    /// <summary>
    /// Map X509Certificate2 → objChungThu: parse CN= → friendlyName, prefix-tags (MST: | MNS: | CMT: | CMND: | SQĐ:) → token MST/CMND,
    /// CertContent = base64 của rawData (cert public).
    /// </summary>
    internal static objChungThu BuildChungThu(X509Certificate2 cert)
    {
        var subject = cert.Subject.Trim();
        // MST takes the first tag found in the listed order, so a subject with both MST: and CMND:
        // yields the MST value. CMND looks only at CMND:.
        return new objChungThu
        {
            SerialNumber = cert.SerialNumber,
            Issuer = cert.Issuer,
            FriendlyName = ExtractFriendlyName(cert, subject),
            DateFrom = FormatChungThuDate(cert.NotBefore),
            DateTo = FormatChungThuDate(cert.NotAfter),
            MST = ExtractTaggedToken(subject, "MST:", "MNS:", "CMT:", "CMND:", "SQĐ:"),
            CMND = ExtractTaggedToken(subject, "CMND:"),
            CertContent = Convert.ToBase64String(cert.RawData)
        };
    }

    private static string ExtractFriendlyName(X509Certificate2 cert, string subject)
    {
        // A friendly name set in the store wins over the subject CN.
        if (!string.IsNullOrEmpty(cert.FriendlyName)) return cert.FriendlyName;
        // Takes the text after the first CN= up to the next comma, e.g. "CN=ABC, O=XYZ" gives
        // "ABC". A subject with no CN= gives an empty string.
        var parts = Regex.Split(subject, "CN=");
        if (parts.Length <= 1) return "";
        var cnParts = Regex.Split(parts[1].Trim(), ",");
        return cnParts.Length > 0 ? cnParts[0].Trim() : "";
    }

    /// <summary>
    /// Tách token sau prefix-tag đầu tiên xuất hiện trong subject.
    /// </summary>
    private static string ExtractTaggedToken(string subject, params string[] tags)
    {
        string[] parts = Array.Empty<string>();
        // Tags are tried in order and the first one present wins. Each tag is used as a regex
        // pattern.
        foreach (var tag in tags)
        {
            parts = Regex.Split(subject, tag);
            if (parts.Length > 1) break;
        }
        if (parts.Length <= 1) return "";
        // The token ends at the first space and loses dots, commas and semicolons, e.g.
        // "MST:0101234567, O=X" gives "0101234567".
        var value = Regex.Split(parts[1].Trim(), " ");
        return value.Length > 0 ? value[0].Trim().Replace(".", "").Replace(",", "").Replace(";", "").Replace(" ", "") : "";
    }

    /// <summary>
    /// Output is yyyy-MM-dd HH:mm.fff with no seconds field, and the year is not padded. NotBefore
    /// and NotAfter arrive here as local time.
    /// </summary>
    private static string FormatChungThuDate(DateTime value)
    {
        // Tự padding (1 digit → 2 digits); ms: >=100 trần, >=10 padding 1 leading 0, else pad 2 leading 0
        return value.Year + "-"
             + (value.Month < 10 ? "0" : "") + value.Month + "-"
             + (value.Day < 10 ? "0" : "") + value.Day
             + " "
             + (value.Hour < 10 ? "0" : "") + value.Hour + ":"
             + (value.Minute < 10 ? "0" : "") + value.Minute + "."
             + (value.Millisecond >= 100 ? "" : value.Millisecond >= 10 ? "0" : "00") + value.Millisecond;
    }

    private static IReadOnlyList<X509Certificate2> ReadStoreCertificates()
    {
        using var store = new X509Store(
            StoreName.My,
            StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var list = new List<X509Certificate2>(store.Certificates.Count);
        foreach (var cert in store.Certificates) list.Add(cert);
        return list;
    }

    // Dialog chọn cert, ghim cửa sổ dialog TopMost.
    private static X509Certificate2? ShowSelectCertificateDialog(
        IReadOnlyList<X509Certificate2> selections)
    {
        // The UI API takes a collection, so the list is copied into one.
        var collection = new X509Certificate2Collection();
        foreach (var c in selections) collection.Add(c);

        // Hidden 1x1 off-screen owner form — ghim dialog TopMost.
        using var owner = new System.Windows.Forms.Form
        {
            ShowInTaskbar = false,
            TopMost = true,
            StartPosition = System.Windows.Forms.FormStartPosition.Manual,
            Location = new System.Drawing.Point(-32000, -32000),
            Size = new System.Drawing.Size(1, 1),
        };

        // The owner must be shown before its handle can be pinned. Being 1x1 at -32000,-32000, it
        // is not visible.
        owner.Show();
        // These flags keep position and size, so only the z-order changes.
        NativeMethods.SetWindowPos(owner.Handle, NativeMethods.HWND_TOPMOST,
            0, 0, 0, 0, NativeMethods.TopmostFlags);

        // With the topmost owner's handle, the modal dialog opens above other windows.
        var pick = X509Certificate2UI.SelectFromCollection(
            collection,
            "Chọn chứng thư số",
            "Vui lòng chọn chứng thư số",
            X509SelectionFlag.SingleSelection,
            owner.Handle);
        owner.Close();
        // Cancel yields an empty collection, which maps to null.
        return pick.Count > 0 ? pick[0] : null;
    }
}
