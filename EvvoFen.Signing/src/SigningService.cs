/*
 * Validates a signing request, picks a certificate, checks it against the requested serial and tax
 * code, and signs XML or PDF content with it, returning a HandlerResult. Sign drives the flow: it
 * normalizes request fields in place, asks the certificate provider for a certificate, runs
 * serial, tax-code, expiry and date checks, decodes the content, then hands off to the XML or PDF
 * signer through a single-retry wrapper. Certificate selection repeats, up to
 * MaxSelectionAttempts, only when the chosen certificate has expired; every other failure returns
 * an error result at once. Each step is logged through LogReason with a reason code, masked
 * identifiers and lap times from one stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using EvvoFen.Contracts;
using EvvoFen.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvvoFen.Signing
{
    public sealed class SigningService : ISigningHandler
    {
        // Bounded number of certificate picks so a user who cancels cannot keep the signer looping.
        private const int MaxSelectionAttempts = 5;

        /// <summary>
        /// Shared by the success log entry and the success HandlerResult, so both carry the same
        /// text.
        /// </summary>
        private const string SignSuccessDescription = "Quá trình ký thành công!";

        /// <summary>
        /// All collaborators are assigned once in the constructor; only the certificate provider
        /// must be supplied, the rest fall back to defaults there.
        /// </summary>
        private readonly ICertificateProvider _certificateProvider;
        private readonly SignedXmlDocumentSigner _xmlSigner;
        private readonly ITextPdfSigner _pdfSigner;
        private readonly ILogger _logger;
        private readonly ISigningTimeProvider _timeProvider;

        // Cap the decompressed length of inbound signing content to 100 MB so a
        // crafted zlib stream (high compression ratio) can't balloon memory.
        internal const long MaxDecompressedBytes = 100L * 1024 * 1024;

        /// <summary>
        /// Passing null for any optional argument gives a default: an ITextPdfSigner built with
        /// null, a new SignedXmlDocumentSigner, the null logger and the null time provider.
        /// </summary>
        public SigningService(
            ICertificateProvider certificateProvider,
            ITextPdfSigner pdfSigner = null,
            SignedXmlDocumentSigner xmlSigner = null,
            ILogger<SigningService> logger = null,
            ISigningTimeProvider timeProvider = null)
        {
            _certificateProvider = certificateProvider ?? throw new ArgumentNullException(nameof(certificateProvider));
            _pdfSigner = pdfSigner ?? new ITextPdfSigner(null);
            _xmlSigner = xmlSigner ?? new SignedXmlDocumentSigner();
            _logger = logger ?? NullLogger<SigningService>.Instance;
            _timeProvider = timeProvider ?? NullSigningTimeProvider.Instance;
        }

        /// <summary>
        /// Structured, typed-reason signing trace. Emits a LogReason with a stable reason code and
        /// the masked taxcode, masked serial, and certificate thumbprint. NEVER emits
        /// full MST/serial/content/token.
        /// </summary>
        private void LogReason(LogLevel lvl, string reason, objFile obj, string human, X509Certificate2 cert = null)
        {
            // Tax code and serial go through MaskTail4 and the certificate is reduced to its
            // thumbprint; a null request still logs, with empty session and masked empty values.
            string mst = LogSanitizer.MaskTail4(obj?.Taxcode);
            string serial = LogSanitizer.MaskTail4(obj?.SerialNumber);
            string thumb = cert != null ? LogSanitizer.CertThumbprint(cert) : "";
            // Named placeholders keep reason code, session, masked ids and thumbprint as separate
            // structured fields rather than one formatted string.
            _logger.Log(lvl, "[Sign][{ReasonCode}] session={Session} mst={Mst} serial={Serial} cert={Thumb} — {Human}",
                reason, obj?.IdSession ?? "", mst, serial, thumb, human);
        }

        public HandlerResult Sign(objFile obj, string appCode, string svcName)
        {
            // A null request is rejected before anything touches its properties; LogReason
            // tolerates the null and logs empty identifiers.
            if (obj == null)
            {
                LogReason(LogLevel.Warning, SignLogReasons.SignInvalidInput, obj: null, human: ErrorMessages.InputDataInvalid);
                return Error(ErrorMessages.InputDataInvalid);
            }

            LogReason(LogLevel.Information, SignLogReasons.SignStart, obj, "bắt đầu ký");
            var sw = Stopwatch.StartNew();
            long mark = 0;
            // Each call returns milliseconds since the previous call and moves the mark, so the
            // first lap covers everything from start through certificate selection, the next
            // covers decoding, then the engine.
            long Lap() { var now = sw.ElapsedMilliseconds; var d = now - mark; mark = now; return d; }

            // Extension must be exactly "pdf" or "xml" in any case; a null extension becomes ""
            // and is rejected here.
            if (!CheckExtension(GetValueToString(obj.Extension)))
            {
                LogReason(LogLevel.Warning, SignLogReasons.SignUnsupportedFormat, obj, ErrorMessages.UnsupportedFileFormat);
                return Error(ErrorMessages.UnsupportedFileFormat);
            }

            // Every branch inside the loop returns except the expired-certificate one, so a new
            // pick happens only after an expired certificate, at most five times in total.
            for (var i = 0; i < MaxSelectionAttempts; i++)
            {
                // Certificates are fetched again on each pass, which lets a pick after
                // InvalidateSigningCache see a fresh list.
                var selections = _certificateProvider.GetAvailableCertificates();
                obj.AppCode = GetValueToString(appCode);

                var cert = AcquireCert(obj, appCode, selections);
                if (cert == null)
                {
                    LogReason(LogLevel.Warning, SignLogReasons.SignNoCert, obj, ErrorMessages.NoCertificateSelected);
                    return Error(ErrorMessages.NoCertificateSelected);
                }
                LogReason(LogLevel.Information, SignLogReasons.SignCertAcquired, obj, $"chọn chứng thư xong ({Lap()}ms)", cert);

                // Serial and tax code are trimmed and upper-cased on the caller's own object, so
                // the caller sees the normalized values after Sign returns.
                obj.SerialNumber = GetValueToString(obj.SerialNumber).Trim().ToUpper();
                obj.Taxcode = GetValueToString(obj.Taxcode).Trim().ToUpper();
                var serialNumber = GetValueToString(cert.SerialNumber).Trim().ToUpper();
                // When the skip flag is set the request serial is overwritten with the
                // certificate's, which makes the non-TT78 equality check in ComputeSerialCheck
                // pass.
                if (AttemptConvertBool(obj.isNotCheckSerialNumber))
                {
                    obj.SerialNumber = serialNumber;
                }

                var isSerialNumberValid = ComputeSerialCheck(obj, serialNumber);

                // The tax-code check comes before the serial decision and has no SOHOA exemption,
                // so a mismatched tax code fails for every app code.
                if (!ComputeTaxcodeValid(obj, cert))
                {
                    LogReason(LogLevel.Warning, SignLogReasons.SignMstMismatch, obj, ErrorMessages.CertificateTaxcodeMismatch, cert);
                    return Error(ErrorMessages.CertificateTaxcodeMismatch);
                }

                var isTt78 = AttemptConvertBool(obj.isTT78);

                // Outside SOHOA, a serial mismatch fails when TT78 is set, or when TT78 is not set
                // and the request carried a non-empty serial; a non-TT78 request with an empty
                // serial passes on to the expiry check.
                if (((!isSerialNumberValid && !isTt78 && GetValueToString(obj.SerialNumber).Trim().Length > 0) ||
                    (!isSerialNumberValid && isTt78)) && appCode != AppCodes.SOHOA)
                {
                    LogReason(LogLevel.Warning, SignLogReasons.SignSerialMismatch, obj, ErrorMessages.CertificateInfoMismatch, cert);
                    return Error(ErrorMessages.CertificateInfoMismatch);
                }
                else
                {
                    // Only calendar dates of the local clock are compared, so a certificate whose
                    // NotAfter falls later today is still accepted.
                    if (cert.NotAfter.Date < DateTime.Now.Date)
                    {
                        LogReason(LogLevel.Warning, SignLogReasons.SignCertExpired, obj, ErrorMessages.CertificateExpired, cert);
                        // Drop the cached signing certificate so the next pick re-fetches fresh certificates.
                        _certificateProvider.InvalidateSigningCache();
                    }
                    else
                    {
                        // The parsed DateSign value is only the fallback; the injected provider
                        // decides the time that is actually used for signing.
                        var dateServer = _timeProvider.Resolve(ParseSignDate(GetValueToString(obj.DateSign)), obj);
                        // ParseSignDate yields a year-1 value when DateSign is empty or
                        // unparseable, so such a request is rejected here unless the provider
                        // returns a later time.
                        if (dateServer.Year < 1990)
                        {
                            LogReason(LogLevel.Warning, SignLogReasons.SignDateInvalid, obj, ErrorMessages.SignDateInvalid);
                            return Error(ErrorMessages.SignDateInvalid);
                        }

                        // For PDF requests the decoded text is then treated as base64 PDF bytes in
                        // SignOnce; an InvalidOperationException from the size cap is not caught
                        // in Sign and reaches the caller.
                        obj.Content = DecodeContent(GetValueToString(obj.Content));
                        LogReason(LogLevel.Information, SignLogReasons.SignDecoded, obj, $"giải nội dung xong ({Lap()}ms)");

                        obj.hashAlgorithmXml = "";
                        obj.hashAlgorithm = "";
                        var unitNameSign = ExtractFriendlyName(cert);
                        string signed;
                        try
                        {
                            // Only the missing-signature-image exception is turned into an error
                            // result here; any other exception from the second engine attempt
                            // propagates out of Sign.
                            signed = SignWithRetryOnce(obj, cert, dateServer, appCode);
                        }
                        catch (InvalidOperationException e) when (e.Message == ErrorMessages.SignatureImageMissing)
                        {
                            LogReason(LogLevel.Warning, SignLogReasons.SignImageMissing, obj, ErrorMessages.SignatureImageMissing, cert);
                            return Error(ErrorMessages.SignatureImageMissing);
                        }
                        LogReason(LogLevel.Information, SignLogReasons.SignEngineDone, obj, $"engine ký xong ({Lap()}ms)", cert);

                        // An engine that returns null or empty without throwing is reported as
                        // invalid input, and the certificate is not remembered.
                        if (string.IsNullOrEmpty(signed))
                        {
                            LogReason(LogLevel.Error, SignLogReasons.SignEngineError, obj, ErrorMessages.InputDataInvalid, cert);
                            return Error(ErrorMessages.InputDataInvalid);
                        }

                        // The certificate is remembered only after non-empty signed output exists.
                        _certificateProvider.RememberSigningCertificate(cert);
                        LogReason(LogLevel.Information, SignLogReasons.SignSuccess, obj, SignSuccessDescription, cert);
                        var outputData = new objOuput
                        {
                            IdSession = GetValueToString(obj.IdSession),
                            Name = obj.Name,
                            Content = signed,
                            UnitNameSign = unitNameSign,
                            IssuerName = GetIssuerName(cert),
                        };

                        // Certificate details are built only when the GetCert flag parses as true;
                        // otherwise the result carries null for them.
                        var chungThu = AttemptConvertBool(obj.GetCert)
                            ? BuildChungThu(cert, unitNameSign)
                            : null;

                        return new HandlerResult(StatusApi.Success, SignSuccessDescription, outputData, chungThu);
                    }
                }
            }

            // Reached only after every attempt ended on an expired certificate; it reports no
            // certificate selected rather than expiry.
            LogReason(LogLevel.Warning, SignLogReasons.SignNoCert, obj, ErrorMessages.NoCertificateSelected);
            return Error(ErrorMessages.NoCertificateSelected);
        }

        private X509Certificate2 AcquireCert(objFile obj, string appCode, IReadOnlyList<X509Certificate2> selections)
        {
            // For SOHOA with a request serial and a non-empty list, the certificate is matched by
            // serial with no call to SelectForSigning; if none matches, null is returned and Sign
            // reports no certificate selected.
            if (appCode == AppCodes.SOHOA
                && GetValueToString(obj.SerialNumber).Trim().Length > 0
                && selections != null
                && selections.Count > 0)
            {
                foreach (var candidate in selections)
                {
                    var serial = GetValueToString(candidate.SerialNumber).Trim().ToUpper();
                    // The comparison ignores case, but the request serial is not trimmed here, and
                    // on the first pass it has not yet been normalized by Sign.
                    if (string.Equals(GetValueToString(obj.SerialNumber), serial, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return candidate;
                    }
                }

                return null;
            }

            // A null list is replaced by an empty array so the provider always receives a non-null
            // collection.
            return _certificateProvider.SelectForSigning(selections ?? Array.Empty<X509Certificate2>());
        }

        private static bool CheckExtension(string extension)
        {
            // The extension is matched whole, so values such as ".pdf" or "xml2" are rejected;
            // this also makes the Contains("xml") test in SignOnce equivalent to equality.
            switch (extension.ToLower())
            {
                case "pdf":
                case "xml":
                    return true;
                default:
                    return false;
            }
        }

        private static bool ComputeSerialCheck(objFile obj, string certSerialNumber)
        {
            // Without TT78 the single request serial must equal the certificate serial, ignoring
            // case.
            if (!AttemptConvertBool(obj.isTT78))
            {
                return string.Equals(obj.SerialNumber, certSerialNumber, StringComparison.InvariantCultureIgnoreCase);
            }

            // Under TT78 the skip-verify flag accepts any certificate without consulting the
            // serial list.
            if (AttemptConvertBool(obj.isNotVerifyCert))
            {
                return true;
            }

            // Entries are split on ';' and compared untrimmed, so "A; B" offers "A" and " B"; an
            // empty list yields one empty entry, which never equals a non-empty certificate
            // serial.
            var serials = GetValueToString(obj.ListSerialNumber).Split(';');
            foreach (var serial in serials)
            {
                if (string.Equals(serial, certSerialNumber, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ComputeTaxcodeValid(objFile obj, X509Certificate2 cert)
        {
            // An empty request tax code always fails, so a request without one cannot be signed.
            if (GetValueToString(obj.Taxcode).Trim().Length == 0)
            {
                return false;
            }

            var taxcodeByCert = GetTaxcodeByCertificate(cert).Trim().ToUpper();
            // The request may list several tax codes separated by commas; any one equal to the
            // certificate's tax code, ignoring case, is enough.
            var requestTaxcodes = obj.Taxcode.Split(',');
            foreach (var t in requestTaxcodes)
            {
                if (string.Equals(t, taxcodeByCert, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static DateTime ParseSignDate(string value)
        {
            if (value.Length == 0)
            {
                return DateTime.MinValue;
            }

            // A failed TryParseExact leaves parsed at its default, year 1, so the year test below
            // doubles as the failure test.
            DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed);
            if (parsed.Year < 1990)
            {
                // Tried only when the date-and-time format did not produce a plausible year; for
                // example "2000-01-31" fails the first format and succeeds here.
                DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed);
            }

            if (parsed.Year < 1990)
            {
                try
                {
                    // The last attempt uses the current culture's formats; its exception is
                    // swallowed so the method returns the earlier year-1 value instead of
                    // throwing.
                    parsed = Convert.ToDateTime(value);
                }
                catch
                {
                    // ignore
                }
            }

            return parsed;
        }

        /// <summary>
        /// Single-retry wrapper around SignOnce. A first pass that throws is logged with
        /// reason SIGN_ENGINE_RETRY (masked MST/serial + cert fingerprint) and retried exactly
        /// once; a second throw propagates. The "thiếu ảnh chữ ký" InvalidOperationException is not
        /// retried — it propagates on the first pass so Sign maps it to the SIGN_IMAGE_MISSING reason code.
        /// </summary>
        private string SignWithRetryOnce(objFile obj, X509Certificate2 cert, DateTime dateServer, string appCode)
        {
            // At most two engine calls happen per certificate attempt: the first and one retry.
            try
            {
                return SignOnce(obj, cert, dateServer, appCode);
            }
            catch (InvalidOperationException e) when (e.Message == ErrorMessages.SignatureImageMissing)
            {
                // Non-retryable precondition failure — bubble to the caller for the SIGN_IMAGE_MISSING reason code.
                throw;
            }
            catch
            {
                // The retry reuses the same request, certificate and time, so it only helps with
                // failures that do not depend on the input.
                LogReason(LogLevel.Warning, SignLogReasons.SignEngineRetry, obj, "engine thử lại", cert);
                return SignOnce(obj, cert, dateServer, appCode);
            }
        }

        private string SignOnce(objFile obj, X509Certificate2 cert, DateTime dateServer, string appCode)
        {
            // XML content is signed as text by the XML signer; anything else is treated as base64
            // PDF bytes.
            if (GetValueToString(obj.Extension).ToLower().Contains("xml"))
            {
                return _xmlSigner.SignXml(obj, cert, dateServer);
            }

            // A content string that is not valid base64 throws FormatException here, which
            // SignWithRetryOnce retries once and then lets propagate.
            using (var input = new MemoryStream(Convert.FromBase64String(GetValueToString(obj.Content))))
            using (var output = new MemoryStream())
            {
                // The PDF signer writes into the in-memory output, which is returned base64
                // encoded.
                _pdfSigner.SignForApp(input, output, cert, dateServer, obj, appCode);
                return Convert.ToBase64String(output.ToArray());
            }
        }

        private static string DecodeContent(string content)
        {
            // zlib-decompress the inbound base64 content under the 100 MB cap; content that
            // cannot be decompressed is used as given, content over the cap is refused.
            try
            {
                // Bad base64 or a stream that is not zlib falls to the general catch and the
                // content passes through unchanged.
                return DecodeBase64Zlib(content, MaxDecompressedBytes);
            }
            catch (InvalidOperationException)
            {
                // The cap-exceeded exception is rethrown on purpose so oversized content is
                // refused rather than passed through.
                throw;
            }
            catch
            {
                return content;
            }
        }

        /// <summary>
        /// Decodes base64 zlib content into a UTF-8 string. Throws InvalidOperationException when the
        /// decompressed output exceeds <paramref name="maxBytes"/>.
        /// </summary>
        internal static string DecodeBase64Zlib(string input, long maxBytes)
        {
            // The base64 text is decoded fully into memory first; only the decompressed side is
            // capped.
            using (var compressed = new MemoryStream(Convert.FromBase64String(input)))
            using (var zlib = new ZLibStream(compressed, CompressionMode.Decompress))
            {
                return ReadAllTextCapped(zlib, maxBytes, System.Text.Encoding.UTF8);
            }
        }

        private static string ReadAllTextCapped(Stream stream, long maxBytes, System.Text.Encoding encoding)
        {
            using (var output = new MemoryStream())
            {
                // Chunks are read into an 81920-byte buffer.
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The running total is checked before the chunk is written, so the buffer
                    // never holds more than maxBytes; with the 100 MB cap, the read that takes the
                    // total to 100 MB plus one byte throws.
                    total += read;
                    if (total > maxBytes)
                    {
                        throw new InvalidOperationException("Dữ liệu giải nén vượt giới hạn cho phép.");
                    }
                    output.Write(buffer, 0, read);
                }
                // The position is rewound so the reader starts at the first decompressed byte.
                output.Position = 0;
                using (var reader = new StreamReader(output, encoding))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static string ExtractFriendlyName(X509Certificate2 cert)
        {
            // Takes the text after the first "CN=" up to the next comma, untrimmed; for example
            // "CN=Foo Co, O=Bar" gives "Foo Co", and a subject without "CN=" gives "".
            var subjects = Regex.Split(cert.Subject.Trim(), "CN=");
            if (subjects.Length <= 1)
            {
                return "";
            }

            var friendly = Regex.Split(subjects[1], ",");
            return friendly.Length == 0 ? "" : friendly[0];
        }

        private static string GetTaxcodeByCertificate(X509Certificate2 cert)
        {
            var subject = cert.Subject.Trim();
            // Markers are tried in the order MST:, MNS:, CMT:, CMND:, SQĐ:, and the first one
            // present wins even if a later one also appears.
            var match = Regex.Split(subject, "MST:");
            if (match.Length == 1)
                match = Regex.Split(subject, "MNS:");
            if (match.Length == 1)
                match = Regex.Split(subject, "CMT:");
            if (match.Length == 1)
                match = Regex.Split(subject, "CMND:");
            if (match.Length == 1)
                match = Regex.Split(subject, "SQĐ:");
            if (match.Length <= 1)
                return "";

            // Only the first space-delimited token after the marker is kept; for example
            // "MST:ABC123, CN=X" splits to "ABC123, CN=X", the token is "ABC123," and stripping
            // punctuation leaves "ABC123".
            var parts = Regex.Split(match[1].Trim(), " ");
            if (parts.Length == 0)
                return "";
            return parts[0].Trim().Replace(".", "").Replace(",", "").Replace(";", "").Replace(" ", "");
        }

        private static string GetIssuerName(X509Certificate2 cert)
        {
            try
            {
                // Returns the first comma-separated issuer part containing "CN=", with that prefix
                // removed; any exception gives "".
                var parts = Regex.Split(cert.Issuer.Trim(), ",");
                foreach (var part in parts)
                {
                    if (part.Contains("CN="))
                    {
                        return part.Replace("CN=", "").Trim();
                    }
                }

                return "";
            }
            catch
            {
                return "";
            }
        }

        private static objChungThu BuildChungThu(X509Certificate2 cert, string friendlyName)
        {
            var subject = cert.Subject.Trim();
            var friendly = cert.FriendlyName;
            // An empty store friendly name is replaced by the trimmed subject CN; unlike
            // ExtractFriendlyName, this value is trimmed.
            if (friendly == "")
            {
                var parts = Regex.Split(subject, "CN=");
                if (parts.Length > 1)
                {
                    var sub = Regex.Split(parts[1].Trim(), ",");
                    if (sub.Length > 0)
                    {
                        friendly = sub[0].Trim();
                    }
                }
            }

            return new objChungThu
            {
                SerialNumber = cert.SerialNumber,
                Issuer = cert.Issuer,
                FriendlyName = friendly,
                DateFrom = FormatChungThuDate(cert.NotBefore),
                DateTo = FormatChungThuDate(cert.NotAfter),
                MST = GetTaxcodeByCertificate(cert),
                CMND = ExtractCmnd(subject),
                CertContent = Convert.ToBase64String(cert.RawData),
            };
        }

        private static string ExtractCmnd(string subject)
        {
            // Only the CMND: marker is read here, using the same first-token and
            // punctuation-stripping rule as the tax-code extraction.
            var split = Regex.Split(subject, "CMND:");
            if (split.Length <= 1)
            {
                return "";
            }

            var parts = Regex.Split(split[1].Trim(), " ");
            if (parts.Length == 0)
                return "";
            return parts[0].Trim().Replace(".", "").Replace(",", "").Replace(";", "").Replace(" ", "");
        }

        private static string FormatChungThuDate(DateTime value)
        {
            // Builds the text by hand with zero padding; seconds are not included and milliseconds
            // follow the minute after a dot, so month 3, day 5, 09:07 with 45 ms yields "Y-03-05
            // 09:07.045".
            return value.Year + "-"
                   + (value.Month < 10 ? "0" : "") + value.Month + "-"
                   + (value.Day < 10 ? "0" : "") + value.Day + " "
                   + (value.Hour < 10 ? "0" : "") + value.Hour + ":"
                   + (value.Minute < 10 ? "0" : "") + value.Minute + "."
                   + (value.Millisecond < 10 ? "00" : value.Millisecond < 100 ? "0" : "") + value.Millisecond;
        }

        private static string GetValueToString(string value)
        {
            // Maps null to "" so later Trim, ToUpper, Split and Length calls never see null.
            return value ?? "";
        }

        private static bool AttemptConvertBool(string value)
        {
            if (value == null)
            {
                return false;
            }

            // True for "1" or any casing of "true"; null, "0", "yes" and unparseable text are
            // false.
            return value == "1" || bool.TryParse(value, out var parsed) && parsed;
        }

        private static HandlerResult Error(string message)
        {
            // Error results carry only the message, with no output data or certificate details.
            return new HandlerResult(StatusApi.Error, message, null, null);
        }
    }
}
