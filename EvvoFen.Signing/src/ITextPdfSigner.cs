/*
 * Signs PDF files with iTextSharp using the RSA private key of an X509Certificate2, producing a
 * detached CMS signature in a visible field. SignForApp picks the path by app code: IHD goes to
 * Sign, which fills in right-aligned, last-page defaults and can draw an image, while any other
 * code goes to SignForcedLeftAll, which forces left alignment and PAGESIGN_ALL. Each path reads
 * the whole input into memory, opens a PdfStamper in append mode and builds a one-certificate
 * chain. It then sets the appearance text and rectangle through SetSigText and SetSigPosition, and
 * calls SetSigCryptoFromX509, which picks the digest and signs through RsaExternalSignature. The
 * options overload does the same, but takes the time, rectangle, page and digest from
 * PdfSignOptions, and its appearance settings must also be in place before SignDetached runs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using EvvoFen.Contracts;

namespace EvvoFen.Signing
{
    /// <summary>
    /// Adobe PDF signature over iTextSharp, signed with the RSA private key of an
    /// <see cref="X509Certificate2"/> through an <see cref="IExternalSignature"/>.
    /// </summary>
    public sealed class ITextPdfSigner
    {
        /// <summary>
        /// ComputeLayer2Text passes the date already formatted as a string, so the format part
        /// inside the placeholder has no effect and the string is inserted as it is.
        /// </summary>
        private const string SigTextFormat_No_Hide = "Ký bởi: {0} \r\nNgày ký: {1:dd/MM/yyyy HH:mm:ss}";
        private const string SigTextFormat_Hide_Hour_Sign = "Ký bởi: {0} \r\nNgày ký: {1:dd/MM/yyyy}";
        private const string SigTextFormat_Hide_All = "Ký bởi: {0}";
        private const string SignatureImageFileName = "chukydientu.png";
        /// <summary>
        /// The en-US and fr-FR cultures are the two cultures ConvertStringToFloat tries in turn
        /// when parsing position values.
        /// </summary>
        private static readonly CultureInfo CultureUS = CultureInfo.CreateSpecificCulture("en-US");
        private static readonly CultureInfo CultureFR = CultureInfo.CreateSpecificCulture("fr-FR");
        /// <summary>
        /// Read once, when the type is first used, from the UI culture of the thread at that
        /// moment.
        /// </summary>
        private static readonly string NumberDecimalSeparator = CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator;

        /// <summary>
        /// Null means no image file is looked up; ResolveSignatureImagePath then returns null.
        /// </summary>
        private readonly string? _signatureImageDirectory;

        public ITextPdfSigner(string? signatureImageDirectory = null)
        {
            _signatureImageDirectory = signatureImageDirectory;
        }

        /// <summary>
        /// IHD requires the signature image and defaults to right alignment on the
        /// last page. Any other app code signs left-aligned with PAGESIGN_ALL.
        /// </summary>
        public void SignForApp(Stream input, Stream output, X509Certificate2 cert, DateTime dteSign, objFile obj, string appCode)
        {
            // Checked before branching, because the IHD branch writes Alignment and PageSign on
            // this object.
            if (obj is null)
            {
                throw new ArgumentNullException(nameof(obj));
            }
            if (appCode == AppCodes.IHD)
            {
                // The image file is required here even when obj.ImageSign is set, although Sign
                // prefers ImageSign when drawing.
                var signatureImagePath = ResolveSignatureImagePath();
                if (signatureImagePath is null || !File.Exists(signatureImagePath))
                {
                    throw new InvalidOperationException(ErrorMessages.SignatureImageMissing);
                }
                // Only empty values are replaced, so a caller's explicit alignment or page wins,
                // and the caller's objFile is changed in place.
                obj.Alignment = string.IsNullOrEmpty(obj.Alignment) ? SEnum.ALIGNMENT.ALIGN_RIGHT : obj.Alignment;
                obj.PageSign = string.IsNullOrEmpty(obj.PageSign) ? SEnum.PAGESIGN.PAGESIGN_LAST : obj.PageSign;
                Sign(input, output, cert, dteSign, obj);
                return;
            }
            SignForcedLeftAll(input, output, cert, dteSign, obj);
        }

        /// <summary>
        /// Positions and texts the signature from a left-aligned PAGESIGN_ALL copy
        /// stamped with the signing time, then sets the same values on the
        /// caller's objFile before signing.
        /// </summary>
        private void SignForcedLeftAll(Stream input, Stream output, X509Certificate2 cert, DateTime dteSign, objFile objGoc)
        {
            // Position and text are computed from objCopy, so the caller's SignPosition, SignedBy,
            // HideText and DisplaySignDate are not used; only the two initialized values and
            // objFile's own defaults apply.
            CheckArgs(input, output, cert, objGoc);
            var reader = new PdfReader(ReadAll(input));
            try
            {
                // The '\0' keeps the input PDF version, and the final true opens the file in
                // append mode so that earlier signatures stay intact.
                using (var stamper = PdfStamper.CreateSignature(reader, output, '\0', null, true))
                {
                    var chain = BuildChain(cert);
                    var sig = stamper.SignatureAppearance;
                    var objCopy = new objFile { Alignment = SEnum.ALIGNMENT.ALIGN_LEFT, PageSign = SEnum.PAGESIGN.PAGESIGN_ALL };
                    // The number of existing signatures decides which row the new rectangle goes
                    // in when no explicit position is given.
                    SetSigPosition(sig, reader.AcroFields.GetSignatureNames().Count, reader, objCopy);
                    SetSigText(sig, chain, dteSign, objCopy);
                    // SetSigCryptoFromX509 may also write hashAlgorithm back onto this same caller
                    // object.
                    objGoc.Alignment = SEnum.ALIGNMENT.ALIGN_LEFT;
                    objGoc.PageSign = SEnum.PAGESIGN.PAGESIGN_ALL;
                    SetSigCryptoFromX509(sig, cert, chain, objGoc);
                }
            }
            finally
            {
                // The reader is closed in finally, so it is released even when signing throws.
                reader.Close();
            }
        }

        public void Sign(Stream input, Stream output, X509Certificate2 cert, DateTime dteSign, objFile obj)
        {
            CheckArgs(input, output, cert, obj);

            var reader = new PdfReader(ReadAll(input));
            try
            {
                using (var stamper = PdfStamper.CreateSignature(reader, output, '\0', null, true))
                {
                    var chain = BuildChain(cert);
                    var sig = stamper.SignatureAppearance;
                    var imagePath = ResolveSignatureImagePath();
                    // Acro6Layers selects the Acrobat 6 appearance layer layout for the signature
                    // field.
                    sig.Acro6Layers = true;
                    // A Base64 ImageSign takes priority over the image file. Invalid Base64 makes
                    // Convert.FromBase64String throw a FormatException.
                    if ((imagePath is not null && File.Exists(imagePath)) || obj.ImageSign is not null)
                    {
                        if (obj.ImageSign is not null)
                        {
                            var imageBytes = Convert.FromBase64String(obj.ImageSign);
                            sig.Image = Image.GetInstance(imageBytes);
                            sig.Image.SetAbsolutePosition(10, 10);
                        }
                        else
                        {
                            sig.Image = Image.GetInstance(File.ReadAllBytes(imagePath!));
                        }
                    }

                    // Text is set before position here, the reverse of SignForcedLeftAll. Both
                    // must run before SetSigCryptoFromX509, which finishes the signature.
                    SetSigText(sig, chain, dteSign, obj);
                    SetSigPosition(sig, reader.AcroFields.GetSignatureNames().Count, reader, obj);
                    SetSigCryptoFromX509(sig, cert, chain, obj);
                }
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Options-based PDF signature: the signing instant, appearance rectangle,
        /// page and digest come from <see cref="PdfSignOptions"/>.
        /// </summary>
        public void Sign(Stream input, Stream output, X509Certificate2 cert, PdfSignOptions options)
        {
            if (input is null)
            {
                throw new ArgumentNullException(nameof(input));
            }
            if (output is null)
            {
                throw new ArgumentNullException(nameof(output));
            }
            if (cert is null)
            {
                throw new ArgumentNullException(nameof(cert));
            }
            if (options is null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            var reader = new PdfReader(ReadAll(input));
            try
            {
                // strPDFVersion '\0' keeps the input version: appending a signature
                // neither upgrades nor downgrades it.
                // Reason/Location only when provided; null stays the library default.
                using (var stamper = PdfStamper.CreateSignature(reader, output, '\0', null, true))
                {
                    var appearance = stamper.SignatureAppearance;
                    // SignDate is set whether or not the signature is visible.
                    appearance.SignDate = options.SigningTime;
                    if (!string.IsNullOrEmpty(options.Reason))
                    {
                        appearance.Reason = options.Reason;
                    }
                    if (!string.IsNullOrEmpty(options.Location))
                    {
                        appearance.Location = options.Location;
                    }

                    // When Visible is false, no rectangle or text is set.
                    if (options.Visible)
                    {
                        var rectangle = new Rectangle(options.Llx, options.Lly, options.Urx, options.Ury);
                        appearance.SetVisibleSignature(rectangle, options.Page, null);
                        appearance.Layer2Text = BuildLayer2Text(cert, options);
                    }

                    // Any value other than Sha1 signs with SHA-256.
                    var digest = options.HashAlgorithm == PdfHashAlgorithm.Sha1 ? "SHA-1" : "SHA-256";
                    using (var external = new RsaExternalSignature(cert, digest))
                    {
                        var chain = BuildChain(cert);
                        // No CRLs, OCSP client or timestamp client are passed. Size 0 lets iText
                        // estimate the space to reserve for the CMS container.
                        MakeSignature.SignDetached(appearance, external, chain, null, null, null, 0, CryptoStandard.Cms);
                    }
                }
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Uses options.SignedBy, else the certificate's simple name. Lines are separated by "\n",
        /// while the objFile path uses "\r\n".
        /// </summary>
        private static string BuildLayer2Text(X509Certificate2 cert, PdfSignOptions options)
        {
            var signedBy = options.SignedBy;
            if (string.IsNullOrEmpty(signedBy))
            {
                signedBy = cert.GetNameInfo(X509NameType.SimpleName, false);
            }
            return $"Ký bởi: {signedBy}\nNgày ký: {options.SigningTime:dd/MM/yyyy HH:mm:ss}";
        }

        private string? ResolveSignatureImagePath()
        {
            if (_signatureImageDirectory is null)
            {
                return null;
            }
            return Path.Combine(_signatureImageDirectory, SignatureImageFileName);
        }

        /// <summary>
        /// Only when the text is shown does this load Arial from the system Fonts folder and set
        /// SignDate, so with HideText on SignDate keeps its library default.
        /// </summary>
        private static void SetSigText(PdfSignatureAppearance sig, System.Collections.Generic.IList<Org.BouncyCastle.X509.X509Certificate> chain, DateTime dteServer, objFile obj)
        {
            if (!AttemptConvertBool(obj.HideText))
            {
                var fontPath = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                // Identity-H with embedding lets the Vietnamese diacritics in the text render from
                // the embedded font.
                var arial = BaseFont.CreateFont(Path.Combine(fontPath, "arial.ttf"), "Identity-H", true);
                BaseFont.CreateFont(Path.Combine(fontPath, "times.ttf"), "Identity-H", true);
                sig.SignDate = dteServer;
                sig.Layer2Font = new Font(arial, 6.75f, Font.NORMAL);
            }

            sig.Layer2Text = ComputeLayer2Text(obj, chain, dteServer);
        }

        // Without SignedBy, the signer is the first "CN=" part of the certificate subject, else "".
        internal static string ComputeLayer2Text(objFile obj, System.Collections.Generic.IList<Org.BouncyCastle.X509.X509Certificate> chain, DateTime dteServer)
        {
            // HideText counts as on only for "1" or a true boolean string (see
            // AttemptConvertBool).
            if (AttemptConvertBool(obj.HideText))
            {
                return "";
            }

            var signedBy = obj.SignedBy;
            if (string.IsNullOrEmpty(signedBy))
            {
                // Takes the first comma-separated part of the signer's subject that contains "CN="
                // in any case. For example "C=VN,O=Org,CN=Test Signer" gives "CN=Test Signer",
                // which becomes "TEST SIGNER". The Replace is case-sensitive, so a lower-case
                // "cn=" prefix stays, and chain[0] needs a non-empty chain, which BuildChain
                // supplies.
                var firstCnPart = chain[0].SubjectDN.ToString()
                    .Split(',')
                    .Where(p => p != "" && p.ToUpper().Contains("CN="))
                    .FirstOrDefault();
                signedBy = firstCnPart != null ? firstCnPart.Replace("CN=", "").ToUpper() : "";
            }

            // Any other value takes the No_Hide form.
            return obj.DisplaySignDate switch
            {
                SEnum.HienThiNgayKy.KHONG_AN => string.Format(SigTextFormat_No_Hide, signedBy, dteServer.ToString("dd/MM/yyyy HH:mm:ss")),
                SEnum.HienThiNgayKy.AN_GIO_KY => string.Format(SigTextFormat_Hide_Hour_Sign, signedBy, dteServer.ToString("dd/MM/yyyy")),
                SEnum.HienThiNgayKy.AN_TOAN_BO => string.Format(SigTextFormat_Hide_All, signedBy),
                _ => string.Format(SigTextFormat_No_Hide, signedBy, dteServer.ToString("dd/MM/yyyy HH:mm:ss")),
            };
        }

        /// <summary>
        /// A non-blank SignPosition is read as "llx;urx;lly;ury", with optional indexes 4 and 5
        /// giving alternate llx and urx. Indexes 0 to 3 are read, so it needs at least four parts.
        /// Without a position, the alignment fixes a box 210 wide and 35 tall.
        /// </summary>
        private static void SetSigPosition(PdfSignatureAppearance sig, int oldSigCount, PdfReader reader, objFile obj)
        {
            var llx = 0f;
            var lly = 0f;
            var urx = 0f;
            var ury = 0f;

            if (obj.SignPosition is not null && obj.SignPosition.Replace(";", "") != "")
            {
                // Page 1's size decides the adjustments below, whichever page is signed.
                var pdfWidth = reader.GetPageSize(1).Width;
                var pdfHeight = reader.GetPageSize(1).Height;
                var myPositions = obj.SignPosition.Split(';');

                if (myPositions.Length != 0)
                {
                    llx = AttemptConvertFloat(myPositions[0]);
                    lly = AttemptConvertFloat(myPositions[2]);
                    urx = AttemptConvertFloat(myPositions[1]);
                    ury = AttemptConvertFloat(myPositions[3]);
                }

                // On pages narrower than 595 points, the alternate x values are used when the list
                // has more than four parts. Otherwise, on pages lower than 595 points, the box is
                // moved up 20. Example: "350;560;40;75" on a 842x595 page gives (350, 60)-(560,
                // 75).
                if (pdfWidth < 595 && myPositions.Length > 4)
                {
                    llx = AttemptConvertFloat(myPositions[4]);
                    urx = AttemptConvertFloat(myPositions[5]);
                }
                else if (pdfHeight < 595)
                {
                    lly += 20f;
                }
            }
            else
            {
                switch (obj.Alignment)
                {
                    case SEnum.ALIGNMENT.ALIGN_LEFT:
                        llx = 20f;
                        // Integer division: with 0 to 4 existing signatures lly is 0, and with 5
                        // to 9 it is 45. So each group of five shares one row at the same x.
                        lly = 45 * (oldSigCount / 5);
                        urx = llx + 210;
                        ury = lly + 35;
                        break;
                    case SEnum.ALIGNMENT.ALIGN_RIGHT:
                        // GetRight(210) is the page's right edge minus 210. On a 595-wide page llx
                        // is 385 and urx is 595. Any other alignment leaves the rectangle at all
                        // zeros.
                        llx = reader.GetPageSize(1).GetRight(210);
                        lly = 45 * (oldSigCount / 5);
                        urx = llx + 210;
                        ury = lly + 35;
                        break;
                }
            }

            // The default page is the last one. A positive numeric PageSign such as "3" selects
            // page 3 instead.
            var pageCount = reader.NumberOfPages;
            if (AttemptConvertInt(obj.PageSign) > 0)
            {
                pageCount = AttemptConvertInt(obj.PageSign);
            }

            var myRect = new Rectangle(llx, lly, urx, ury);
            if (obj.SignPosition is not null && obj.SignPosition.Replace(";", "") != "")
            {
                // The yellow background is applied only to an explicitly positioned box.
                myRect.BackgroundColor = new BaseColor(255, 255, 0);
            }

            // PAGESIGN_FIRST and PAGESIGN_ALL both put the single field on page 1.
            if (obj.PageSign == SEnum.PAGESIGN.PAGESIGN_LAST || AttemptConvertInt(obj.PageSign) > 0)
            {
                sig.SetVisibleSignature(myRect, pageCount, null);
            }
            else if (obj.PageSign == SEnum.PAGESIGN.PAGESIGN_FIRST)
            {
                sig.SetVisibleSignature(myRect, 1, null);
            }
            else if (obj.PageSign == SEnum.PAGESIGN.PAGESIGN_ALL)
            {
                sig.SetVisibleSignature(myRect, 1, null);
            }
            else
            {
                sig.SetVisibleSignature(new Rectangle(llx, lly, urx, ury), 1, null);
            }
        }

        /// <summary>
        /// With hashAlgorithm empty, the digest follows the certificate's own signature algorithm:
        /// anything but sha1RSA gives SHA-256, and a null algorithm gives SHA-1. The choice is
        /// written back onto obj.
        /// </summary>
        private static void SetSigCryptoFromX509(PdfSignatureAppearance sig, X509Certificate2 cert, Org.BouncyCastle.X509.X509Certificate[] chain, objFile obj)
        {
            var digest = "";
            if (GetValueToString(obj.hashAlgorithm) == "")
            {
                if (cert.SignatureAlgorithm is not null && !string.Equals(cert.SignatureAlgorithm.FriendlyName, "sha1rsa", StringComparison.OrdinalIgnoreCase))
                {
                    digest = "SHA-256";
                    obj.hashAlgorithm = "SHA-256";
                }
                else
                {
                    digest = "SHA-1";
                    obj.hashAlgorithm = "SHA-1";
                }
            }
            else
            {
                // Only exact "SHA-256" or "SHA-1" match. Any other value leaves digest empty, and
                // MapDigest turns that into SHA-256.
                if (GetValueToString(obj.hashAlgorithm) == "SHA-256")
                {
                    digest = "SHA-256";
                }
                else if (GetValueToString(obj.hashAlgorithm) == "SHA-1")
                {
                    digest = "SHA-1";
                }
            }

            // The using disposes the RSA key once SignDetached returns.
            using var signature = new RsaExternalSignature(cert, MapDigest(digest));
            MakeSignature.SignDetached(sig, signature, chain, null, null, null, 0, CryptoStandard.Cms);
        }

        private static string MapDigest(string hashAlgorithm)
        {
            // Every input other than "SHA-1" maps to SHA-256.
            return hashAlgorithm == "SHA-1" ? "SHA-1" : "SHA-256";
        }

        /// <summary>IExternalSignature over an X509Certificate2 with its RSA private key.</summary>
        private sealed class RsaExternalSignature : IExternalSignature, IDisposable
        {
            private readonly RSA _rsa;
            private readonly string _digest;

            public RsaExternalSignature(X509Certificate2 cert, string digest)
            {
                // Throws when the certificate has no RSA private key, for example when the key is
                // not RSA or is missing.
                _rsa = cert.GetRSAPrivateKey() ?? throw new InvalidOperationException("Chứng thư không có RSA private key.");
                _digest = digest;
            }

            public string GetHashAlgorithm() => _digest;

            public string GetEncryptionAlgorithm() => "RSA";

            /// <summary>
            /// iText passes the bytes to sign. They are hashed with the same digest that
            /// GetHashAlgorithm reports, so the CMS digest matches, and then signed with PKCS#1
            /// v1.5 padding.
            /// </summary>
            public byte[] Sign(byte[] message)
            {
                var algorithm = _digest == "SHA-1" ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
                return _rsa.SignData(message, algorithm, RSASignaturePadding.Pkcs1);
            }

            public void Dispose()
            {
                _rsa.Dispose();
            }
        }

        /// <summary>
        /// "1" and case-insensitive "true" give true. Null, "0", "yes" and any other text give
        /// false.
        /// </summary>
        private static bool AttemptConvertBool(object? value)
        {
            try
            {
                if (value is null)
                {
                    return false;
                }
                var text = value.ToString();
                return text == "1" || (bool.TryParse(text, out var parsed) && parsed);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parsed as a decimal in the current culture, then truncated; in a culture with '.' as the
        /// decimal mark, "2.7" gives 2. Text that does not parse gives 0, and values beyond the int
        /// range throw an OverflowException, which is caught and also gives 0.
        /// </summary>
        private static int AttemptConvertInt(object? value)
        {
            try
            {
                if (value is not null && decimal.TryParse(value.ToString(), out var parsed))
                {
                    return decimal.ToInt32(parsed);
                }
            }
            catch
            {
                return 0;
            }
            return 0;
        }

        private static float AttemptConvertFloat(object? value)
        {
            try
            {
                return value is null ? 0f : ConvertStringToFloat(value.ToString()!);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Both '.' and ',' become the UI decimal separator, then en-US is tried, then fr-FR. With
        /// separator ',', "12.5" becomes "12,5", which en-US rejects and fr-FR reads as 12.5. Text
        /// neither culture parses gives 0.
        /// </summary>
        private static float ConvertStringToFloat(string input)
        {
            if (input.Length == 0)
            {
                input = "0";
            }

            input = input.Replace(".", NumberDecimalSeparator);
            input = input.Replace(",", NumberDecimalSeparator);
            if (!float.TryParse(input, NumberStyles.Float, CultureUS, out var value))
            {
                float.TryParse(input, NumberStyles.Float, CultureFR, out value);
            }
            return value;
        }

        /// <summary>
        /// Null gives "". Other values are trimmed, so " SHA-1 " matches "SHA-1".
        /// </summary>
        private static string GetValueToString(object? input)
        {
            try
            {
                return input is null ? "" : input.ToString()!.Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void CheckArgs(Stream input, Stream output, X509Certificate2 cert, objFile obj)
        {
            if (input is null) throw new ArgumentNullException(nameof(input));
            if (output is null) throw new ArgumentNullException(nameof(output));
            if (cert is null) throw new ArgumentNullException(nameof(cert));
            if (obj is null) throw new ArgumentNullException(nameof(obj));
        }

        /// <summary>
        /// The chain holds only the signer's certificate, parsed from its DER bytes, so no
        /// intermediate certificates are embedded.
        /// </summary>
        private static Org.BouncyCastle.X509.X509Certificate[] BuildChain(X509Certificate2 cert)
        {
            var parser = new X509CertificateParser();
            return new[] { parser.ReadCertificate(cert.RawData) };
        }

        /// <summary>
        /// A MemoryStream is copied whole, whatever its Position. Other streams are copied from
        /// their current position to the end.
        /// </summary>
        private static byte[] ReadAll(Stream input)
        {
            if (input is MemoryStream memory)
            {
                return memory.ToArray();
            }
            using var buffer = new MemoryStream();
            input.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}
