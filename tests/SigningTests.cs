/*
 * Runs the real signing chain (certificate service, iText PDF signer, XML signer, server time
 * provider) behind the dispatcher and checks the signed output with the verifier and iTextSharp.
 * Rig injects the certificate store, the picker, a movable clock and an HTTP stub for the time
 * API, and counts how often the picker is shown. Cases cover PDF and XML signing at the server
 * time, certificate picking, caching and expiry, and request rule checks. They also cover the date
 * fallback when the time API is down, direct PdfSigner options, and XML verification with several
 * signatures.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using EvvoFen.Host;
using EvvoFen.Protocol;
using EvvoFen.Signing;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvvoFen.Tests;

public class SigningTests
{
    /// <summary>
    /// Test certificate whose serial, taxcode and subject the requests and assertions rely on.
    /// </summary>
    private static readonly X509Certificate2 Cert = TestSupport.LoadCert("test-cert.pfx");
    private static readonly string ImageDir = Path.Combine(AppContext.BaseDirectory, "DataFiles", "Images");
    private const string ServerUtc = "2026-03-01T02:03:04+00:00";
    /// <summary>
    /// Local-time form of ServerUtc. A signature made while the time API is up should carry this
    /// date, not the request's DateSign.
    /// </summary>
    private static readonly DateTime ServerLocal = TimeZoneInfo.ConvertTimeFromUtc(new DateTime(2026, 3, 1, 2, 3, 4, DateTimeKind.Utc), TimeZoneInfo.Local);

    /// <summary>Dispatcher with the real signing chain; the store holds <paramref name="store"/>, the picker answers with <paramref name="pick"/>.</summary>
    private sealed class Rig
    {
        /// <summary>
        /// Counts picker calls, which the caching and expiry tests compare.
        /// </summary>
        public int Dialogs;
        /// <summary>
        /// Clock handed to the certificate service; tests move it forward to age a remembered
        /// certificate.
        /// </summary>
        public DateTime Now = DateTime.Now;
        public readonly ProtocolDispatcher Dispatcher;

        public Rig(X509Certificate2[]? store = null, Func<IReadOnlyList<X509Certificate2>, X509Certificate2?>? pick = null,
            string? imageDir = null, bool timeApiUp = true)
        {
            // The picker gets the list and returns either its first entry or whatever pick gives,
            // with null meaning the user cancelled.
            var certService = new CertificateService(() => Now, () => store ?? new[] { Cert },
                list => { Dialogs++; return pick == null ? list[0] : pick(list); });
            // With the time API up, the stub returns ServerUtc; when it is down, every call gets
            // 503.
            var time = new ServerTimeProvider("http://127.0.0.1/api/v1/time/utc", new HttpClient(timeApiUp
                ? StubHandler.Json("{\"utc\":\"" + ServerUtc + "\"}")
                : new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable))));
            var signing = new SigningService(certService, new ITextPdfSigner(imageDir ?? ImageDir), new SignedXmlDocumentSigner(), timeProvider: time);
            Dispatcher = TestSupport.Dispatcher(signing, certService);
        }

        /// <summary>
        /// Builds a Sign request for a two-page PDF whose taxcode and serial match Cert, then lets
        /// edit change any field before sending.
        /// </summary>
        public JObject Sign(string appCode, Action<JObject>? edit = null, string extension = "pdf")
        {
            var data = new JObject
            {
                ["IdSession"] = "s1",
                ["Extension"] = extension,
                ["Content"] = TestSupport.PdfBase64(2),
                ["Taxcode"] = TestSupport.Taxcode,
                ["SerialNumber"] = Cert.SerialNumber,
                ["DateSign"] = "2026-02-01 08:00:00",
            };
            edit?.Invoke(data);
            return TestSupport.Send(Dispatcher, new JObject { ["AppCode"] = appCode, ["SvcName"] = "Sign", ["Data"] = data });
        }
    }

    private static PdfPkcs7 SignatureOf(byte[] pdf, out int page)
    {
        var reader = new PdfReader(pdf);
        var name = reader.AcroFields.GetSignatureNames().Cast<string>().Single();
        // The first entry of the field positions is read as the page number of the signature
        // field.
        page = (int)reader.AcroFields.GetFieldPositions(name)[0];
        return reader.AcroFields.VerifySignature(name);
    }

    [Theory]
    [InlineData("IHD", 2)]
    [InlineData("BHXH", 1)]
    public void SignPdf_GivesAVerifiedSignatureAtTheServerTime(string appCode, int expectedPage)
    {
        // For the two-page test PDF, IHD places the signature on page 2 and BHXH on page 1.
        var answer = new Rig().Sign(appCode);

        Assert.Equal("success", (string?)answer["status"]);
        var content = (string)answer["data"]!["Content"]!;
        var verified = Assert.Single(new SignatureVerifier().Verify(content, "pdf"));
        Assert.True(verified.signatureStatus);
        Assert.Equal(Cert.SerialNumber, verified.serialNumber);
        Assert.Contains("CONG TY TEST EVVOFEN", verified.subjectDN);
        var signature = SignatureOf(Convert.FromBase64String(content), out var page);
        Assert.Equal(expectedPage, page);
        // The sign date is the server time, not DateSign from the request.
        Assert.Equal(ServerLocal, signature.SignDate);
    }

    [Fact]
    public void SignXml_SignsAtNodeSign_AndVerifies()
    {
        const string xml = "<HDon><DLHDon Id=\"data\"><MST>0101234567</MST></DLHDon><DSCKS><NBan/></DSCKS></HDon>";
        var answer = new Rig().Sign("IHD", d =>
        {
            d["Content"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
            // NodeSign is the XPath of the element that receives the Signature, and IdSigner is
            // the Id of the signed element.
            d["NodeSign"] = "/HDon/DSCKS/NBan";
            d["IdSigner"] = "data";
        }, "xml");

        Assert.Equal("success", (string?)answer["status"]);
        var content = (string)answer["data"]!["Content"]!;
        Assert.True(Assert.Single(new SignatureVerifier().Verify(content, "xml")).signatureStatus);
        var signed = new XmlDocument { PreserveWhitespace = true };
        signed.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(content)));
        Assert.NotNull(signed.SelectSingleNode("/HDon/DSCKS/NBan/*[local-name()='Signature']"));
        Assert.True(SignedXmlDocumentSigner.Verify(signed, Cert));
        // The date inside the signature follows the server day, 2026-03-01, not the request's
        // 2026-02-01.
        Assert.Contains("2026-03-01T", signed.OuterXml);
    }

    [Fact]
    public void GetCertificate_ReturnsThePickedCertificate_OrTheCancelError()
    {
        var picked = TestSupport.Send(new Rig().Dispatcher, new { AppCode = "IHD", SvcName = "GetCertificate" });
        // A picker that returns null counts as cancelling and gives the no-certificate error.
        var cancelled = TestSupport.Send(new Rig(pick: _ => null).Dispatcher, new { AppCode = "IHD", SvcName = "GetCertificate" });

        Assert.Equal("success", (string?)picked["status"]);
        Assert.Equal(Cert.SerialNumber, (string?)picked["cert"]!["SerialNumber"]);
        Assert.Equal(TestSupport.Taxcode, (string?)picked["cert"]!["MST"]);
        Assert.Equal(Convert.ToBase64String(Cert.RawData), (string?)picked["cert"]!["CertContent"]);
        Assert.Equal("error", (string?)cancelled["status"]);
        Assert.Equal("Chưa chọn chữ ký số!", (string?)cancelled["description"]);
    }

    /// <summary>
    /// Each of these stops the request with its own error: a taxcode that differs from the
    /// certificate or is missing, a serial that differs, and an extension other than pdf or xml.
    /// </summary>
    [Theory]
    [InlineData("Taxcode", "9999999999", "Thông tin mã số thuế trong chứng thư không khớp với thông tin đã đăng ký.")]
    [InlineData("Taxcode", "", "Thông tin mã số thuế trong chứng thư không khớp với thông tin đã đăng ký.")]
    [InlineData("SerialNumber", "DEADBEEF", "Thông tin chứng thư không đúng thông tin đã đăng ký.")]
    [InlineData("Extension", "docx", "Chỉ hỗ trợ ký file định dạng pdf, xml")]
    public void Sign_RejectsRequestsThatBreakTheRules(string field, string value, string description)
    {
        var answer = new Rig().Sign("IHD", d => d[field] = value);

        Assert.Equal("error", (string?)answer["status"]);
        Assert.Equal(description, (string?)answer["description"]);
    }

    [Fact]
    public void Sign_ChecksTheSignDateOnlyWhenTheTimeApiIsDown()
    {
        // The same rig serves both down cases, so the invalid date and the fallback both run
        // against the 503 time API.
        var down = new Rig(timeApiUp: false);
        var invalid = down.Sign("IHD", d => d["DateSign"] = "not a date");
        var fallback = down.Sign("IHD");
        var up = new Rig().Sign("IHD", d => d["DateSign"] = "not a date");

        Assert.Equal("Ngày ký không hợp lệ.", (string?)invalid["description"]);
        // With the API down, the PDF carries DateSign's 2026-02-01 08:00:00 as its sign date. With
        // the API up, an unreadable DateSign is ignored and signing succeeds.
        Assert.Equal(new DateTime(2026, 2, 1, 8, 0, 0), SignatureOf(Convert.FromBase64String((string)fallback["data"]!["Content"]!), out _).SignDate);
        Assert.Equal("success", (string?)up["status"]);
    }

    [Fact]
    public void Sign_IhdWithoutTheSignatureImage_IsRefused()
    {
        var emptyDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        // Signing for IHD needs a signature image, so an empty image folder refuses the request.
        var answer = new Rig(imageDir: emptyDir).Sign("IHD");

        Assert.Equal("Thiếu file ảnh chữ ký số", (string?)answer["description"]);
    }

    [Fact]
    public void Sign_ExpiredCertificate_AsksAgainThenGivesUp()
    {
        var rig = new Rig(store: new[] { TestSupport.LoadCert("expired-cert.pfx") });

        // An empty serial makes the service pick. The picker keeps offering only the expired
        // certificate, and after five tries the request ends as if nothing were chosen.
        var answer = rig.Sign("IHD", d => d["SerialNumber"] = "");

        Assert.Equal("Chưa chọn chữ ký số!", (string?)answer["description"]);
        Assert.Equal(5, rig.Dialogs);
    }

    [Fact]
    public void Sign_Sohoa_PicksTheCertificateBySerialWithoutADialog()
    {
        var expired = TestSupport.LoadCert("expired-cert.pfx");
        var rig = new Rig(store: new[] { expired, Cert });

        // For SOHOA the certificate is taken from the store by SerialNumber, with no picker, even
        // when an expired certificate is also present. An unknown serial gives the no-certificate
        // error.
        var found = rig.Sign("SOHOA");
        var unknown = rig.Sign("SOHOA", d => d["SerialNumber"] = "DEADBEEF");
        // With isTT78 set, a ListSerialNumber that matches no certificate still succeeds here,
        // with SerialNumber left matching Cert.
        var unregistered = rig.Sign("SOHOA", d => { d["isTT78"] = "1"; d["ListSerialNumber"] = "DEADBEEF"; });

        Assert.Equal("success", (string?)found["status"]);
        Assert.Equal("success", (string?)unregistered["status"]);
        Assert.Equal("CONG TY TEST EVVOFEN", (string?)found["data"]!["UnitNameSign"]);
        Assert.Equal("Chưa chọn chữ ký số!", (string?)unknown["description"]);
        Assert.Equal(0, rig.Dialogs);
    }

    [Fact]
    public void Sign_RemembersTheCertificateFor12Hours()
    {
        var rig = new Rig();

        // Two requests in a row show the picker once, so the choice is remembered; 13 hours later
        // the picker is shown again.
        rig.Sign("IHD");
        rig.Sign("IHD");
        Assert.Equal(1, rig.Dialogs);
        rig.Now = rig.Now.AddHours(13);
        rig.Sign("IHD");
        Assert.Equal(2, rig.Dialogs);
    }

    [Fact]
    public void PdfSigner_OptionsSetTimeAndDigest()
    {
        var time = new DateTime(2025, 7, 8, 9, 10, 11);
        using var output = new MemoryStream();

        // Calls the PDF signer directly with options. The signing time, SHA-1 digest and reason
        // all come back from the verified signature.
        new ITextPdfSigner().Sign(new MemoryStream(Convert.FromBase64String(TestSupport.PdfBase64(1))), output, Cert,
            new PdfSignOptions { SigningTime = time, HashAlgorithm = PdfHashAlgorithm.Sha1, Reason = "Test" });

        var signature = SignatureOf(output.ToArray(), out _);
        Assert.True(signature.Verify());
        Assert.Equal(time, signature.SignDate);
        Assert.Equal("SHA1", signature.GetHashAlgorithm());
        Assert.Equal("Test", signature.Reason);
    }

    [Fact]
    public void PdfSigner_WithoutASignatureImage_StillSigns()
    {
        using var output = new MemoryStream();

        // An empty objFile gives no signature image, yet the PDF is still signed and verifies.
        new ITextPdfSigner().Sign(new MemoryStream(Convert.FromBase64String(TestSupport.PdfBase64(1))), output, Cert,
            new DateTime(2025, 7, 8, 9, 10, 11), new EvvoFen.Contracts.objFile());

        Assert.True(SignatureOf(output.ToArray(), out _).Verify());
    }

    /// <summary>Signs the element with the given Id, the KeyInfo holding <see cref="Cert"/> and then <paramref name="chainCert"/>.</summary>
    private static void AppendXmlSignature(XmlDocument doc, string id, X509Certificate2 chainCert, string? prefix)
    {
        // Signs the element with the given Id using RSA-SHA256 and a SHA-256 reference digest,
        // with Cert then chainCert in the KeyInfo. It appends the Signature under the root's last
        // child, here DSCKS.
        using var key = Cert.GetRSAPrivateKey()!;
        var signedXml = new SignedXml(doc) { SigningKey = key };
        signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        signedXml.AddReference(new Reference("#" + id) { DigestMethod = EncryptedXml.XmlEncSHA256Url });
        var x509Data = new KeyInfoX509Data(Cert);
        x509Data.AddCertificate(chainCert);
        signedXml.KeyInfo.AddClause(x509Data);
        signedXml.ComputeSignature();
        var signature = (XmlElement)doc.DocumentElement!.LastChild!.AppendChild(doc.ImportNode(signedXml.GetXml(), true))!;
        // Without a prefix, the Signature stays in the default namespace as computed.
        if (prefix == null) return;

        // With the prefix the canonical SignedInfo changes, so its signature value is computed again.
        signature.RemoveAttribute("xmlns");
        // Every element of the signature takes the prefix.
        foreach (XmlElement e in signature.SelectNodes("descendant-or-self::*")!) e.Prefix = prefix;
        // SignedInfo is copied into its own document with the prefix declared on it, so its
        // canonical form matches how it reads in place under the prefixed Signature.
        var signedInfo = new XmlDocument { PreserveWhitespace = true };
        signedInfo.AppendChild(signedInfo.ImportNode(signature.FirstChild!, true));
        signedInfo.DocumentElement!.SetAttribute("xmlns:" + prefix, SignedXml.XmlDsigNamespaceUrl);
        var c14n = new XmlDsigC14NTransform();
        c14n.LoadInput(signedInfo);
        // The SHA-256 digest of that canonical form is signed again with PKCS#1 padding and
        // written into the second child, SignatureValue.
        var digest = c14n.GetDigestedOutput(SHA256.Create());
        signature.ChildNodes[1]!.InnerText = Convert.ToBase64String(key.SignHash(digest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void VerifyXml_ChecksEachSignatureWithItsOwnCertificate()
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        // Both signatures go under DSCKS: a prefixed one over A and an unprefixed one over B. Each
        // has the expired certificate second in its KeyInfo.
        doc.LoadXml("<HDon><A Id=\"a\">1</A><B Id=\"b\">2</B><DSCKS/></HDon>");
        var chainCert = TestSupport.LoadCert("expired-cert.pfx");
        AppendXmlSignature(doc, "a", chainCert, "ds");
        AppendXmlSignature(doc, "b", chainCert, null);
        // Changing B after signing breaks only the second signature.
        doc.SelectSingleNode("//B")!.InnerText = "3";

        var results = new SignatureVerifier().Verify(Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml)), "xml");

        // Last signature first: the altered B fails, the prefixed one over A holds.
        Assert.Equal(new[] { false, true }, results.Select(r => r.signatureStatus));
        // Each result reports Cert's serial, so the verifier reports the signing certificate
        // rather than the chain entry added after it.
        Assert.All(results, r => Assert.Equal(Cert.SerialNumber, r.serialNumber));
    }
}
