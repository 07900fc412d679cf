/*
 * Builds enveloped XML digital signatures over invoice XML and checks them. SignXml decodes base64
 * content into a DTD-free XmlDocument and passes it to SignTt78, which turns the request object
 * into XmlSignOptions and picks the hash. Sign then builds a SignedXml with two references, one to
 * the signed element or whole document and one to a timestamp object, computes it, and appends the
 * Signature under the node an XPath selects. Signature and timestamp Ids are made unique against
 * Ids already in the document. Verify requires every Signature element in a document to check out
 * against one certificate.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using EvvoFen.Contracts;

namespace EvvoFen.Signing
{
    public sealed class SignedXmlDocumentSigner
    {
        private const string XmlDsigNamespace = "http://www.w3.org/2000/09/xmldsig#";
        private const string HoaDonNamespace = "https://hoadondientu.gdt.gov.vn";
        /// <summary>
        /// Base Ids for the Signature and timestamp object; UniqueId adds "-2", "-3" and so on when
        /// a base Id is already present.
        /// </summary>
        private const string SignatureId = "proid";
        private const string TimeStampId = "TimeStamp";

        /// <summary>
        /// Changes and returns the same document instance. The Signature element is imported only
        /// after ComputeSignature and node lookup succeed, so a throw before the final append
        /// leaves the document without a new signature.
        /// </summary>
        public XmlDocument Sign(XmlDocument document, X509Certificate2 cert, XmlSignOptions options)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            if (cert == null)
            {
                throw new ArgumentNullException(nameof(cert));
            }

            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // Throws before the document is touched when the certificate has no RSA private key;
            // the key is disposed once signing ends.
            using (var privateKey = cert.GetRSAPrivateKey() ?? throw new InvalidOperationException("Chứng thư không có RSA private key."))
            {
                // Both Ids are chosen before anything is added. For example, if an element already
                // has Id="proid", the signature gets "proid-2".
                var id = UniqueId(document, SignatureId);
                var idTimeStamp = UniqueId(document, TimeStampId);

                var signedXml = new SignedXml(document)
                {
                    SigningKey = privateKey,
                    Signature = { Id = id },
                    SignedInfo = { CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl }
                };

                // Select SignatureMethod/DigestMethod branches from options.HashAlgorithm.
                string signatureMethod, digestMethod;
                // Any HashAlgorithm value other than Sha1 selects RSA-SHA256 with a SHA-256
                // digest.
                if (options.HashAlgorithm == XmlHashAlgorithm.Sha1)
                {
                    signatureMethod = SignedXml.XmlDsigRSASHA1Url;
                    digestMethod = SignedXml.XmlDsigSHA1Url;
                }
                else
                {
                    signatureMethod = SignedXml.XmlDsigRSASHA256Url;
                    digestMethod = EncryptedXml.XmlEncSHA256Url;
                }

                signedXml.SignedInfo.SignatureMethod = signatureMethod;

                // KHÔNG RSAPKCS1SignatureFormatter — SignedXml.ComputeSignature does it internally.
                // KHÔNG RSACryptoServiceProvider.
                var reference = new Reference
                {
                    Uri = string.IsNullOrEmpty(options.IdSigner) || options.IdSigner == "undefined"
                        ? string.Empty
                        : "#" + options.IdSigner,
                    DigestMethod = digestMethod,
                };

                // The enveloped transform drops the Signature element from the digest input. This
                // is needed because the signature is later appended inside the content this
                // reference covers.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);

                // Points at the DataObject Id set in BuildTimeStampObject, so the signing time is
                // covered by the signature; no transform is applied.
                var timestampReference = new Reference
                {
                    Uri = "#" + idTimeStamp,
                    DigestMethod = digestMethod,
                };
                signedXml.AddReference(timestampReference);

                // The object must be added before ComputeSignature so the timestamp reference can
                // resolve its target.
                signedXml.AddObject(BuildTimeStampObject(document, options, id, idTimeStamp));
                signedXml.KeyInfo = BuildKeyInfo(cert);
                signedXml.ComputeSignature();

                var sign = signedXml.GetXml();
                // Uses SelectSignNode, which may retry TVAN paths by local name. An empty XPath
                // from a null NodeSign does not select a node and ends here with the exception.
                var parentNode = SelectSignNode(document, options.NodeSign)
                    ?? throw new InvalidOperationException($"Không tìm thấy node ký cho XPath '{options.NodeSign}'.");
                parentNode.AppendChild(document.ImportNode(sign, true));
                return document;
            }
        }

        /// <summary>
        /// Decodes the inbound base64 XML, signs it via SignTt78(), and returns the base64-encoded signed XML.
        /// <para>
        /// XXE protection: the inbound XML is loaded with DTD prohibited and the XmlResolver disabled.
        /// </para>
        /// </summary>
        public string SignXml(objFile obj, X509Certificate2 cert, DateTime signingTime)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            if (cert == null)
            {
                throw new ArgumentNullException(nameof(cert));
            }

            // Each attempt decodes the content afresh, so the retry signs a new document rather
            // than one partly changed by the failed attempt. Decode errors such as bad base64 also
            // trigger the second attempt.
            var doc = RunWithRetryOnce(() =>
            {
                var d = DecodeContent(obj.Content);
                return SignTt78(d, cert, obj, signingTime);
            });
            // The signed document's OuterXml is encoded as UTF-8 bytes and then as base64, the
            // same form as the input.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(doc.OuterXml));
        }

        /// <summary>
        /// Runs the action and, if it throws, runs it exactly once more; a second failure propagates.
        /// </summary>
        internal static T RunWithRetryOnce<T>(Func<T> action)
        {
            // There is no delay and no filter on the exception type: any exception, including
            // argument errors, causes one more identical call.
            try
            {
                return action();
            }
            catch
            {
                return action();
            }
        }

        /// <summary>
        /// Decodes the inbound XML payload as XML — never as HTML — and returns the parsed document.
        /// Throws if the document is empty / unreadable so the caller can short-circuit with a clear error.
        /// </summary>
        private static XmlDocument DecodeContent(string base64Content)
        {
            if (string.IsNullOrEmpty(base64Content))
            {
                throw new ArgumentException("objFile.Content rỗng — không có XML để ký.", nameof(base64Content));
            }

            // Throws FormatException when the text is not valid base64.
            var contentBytes = Convert.FromBase64String(base64Content);
            // Keeping whitespace nodes makes the digests cover the text exactly as received, so
            // the serialized output matches what was signed.
            var document = new XmlDocument { PreserveWhitespace = true };
            using (var ms = new MemoryStream(contentBytes))
            using (var reader = XmlReader.Create(ms, SafeXmlReaderSettings()))
            {
                document.Load(reader);
                return document;
            }
        }

        /// <summary>
        /// XXE-safe reader settings: DTD processing prohibited, no external resource resolution.
        /// </summary>
        private static XmlReaderSettings SafeXmlReaderSettings()
        {
            return new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            };
        }

        /// <summary>
        /// TT 78 XMLDSig path. Signs with the hash algorithm resolved from the request hint or the
        /// certificate. When signing fails and the node is `//tempInvoice`, the request is marked for the
        /// tax-authority variant and signed once more; any other failure propagates.
        /// </summary>
        public XmlDocument SignTt78(XmlDocument document, X509Certificate2 cert, objFile obj, DateTime signingTime)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            // A null NodeSign becomes an empty XPath, and IsTvan keeps its default, so SigningTime
            // uses the namespace that default selects.
            var options = new XmlSignOptions
            {
                NodeSign = obj.NodeSign ?? "",
                IdSigner = obj.IdSigner,
                SigningTime = signingTime,
                HashAlgorithm = ResolveHashAlgorithm(obj.hashAlgorithmXml, cert),
            };

            try
            {
                return Sign(document, cert, options);
            }
            catch
            {
                // The check is an exact, case-sensitive string match. SignXmlByTax is written on
                // the caller's obj, then Sign runs once more with the same options and document,
                // and a second failure propagates to the caller, where RunWithRetryOnce may repeat
                // the whole step.
                if (obj.NodeSign == "//tempInvoice")
                {
                    obj.SignXmlByTax = "taxhcm";
                    return Sign(document, cert, options);
                }

                throw;
            }
        }

        /// <summary>
        /// Resolves the body digest+signature hash for SignTt78. Honours the caller-supplied hint first;
        /// falls back to the certificate's SignatureAlgorithm.FriendlyName.
        /// </summary>
        private static XmlHashAlgorithm ResolveHashAlgorithm(string hashAlgorithmXml, X509Certificate2 cert)
        {
            // With no hint, the certificate decides: a null friendly name or "sha1RSA" in any case
            // gives SHA-1, and anything else, for example "sha256RSA", gives SHA-256.
            if (string.IsNullOrEmpty(hashAlgorithmXml))
            {
                var friendly = cert.SignatureAlgorithm?.FriendlyName;
                if (friendly == null || friendly.Equals("sha1rsa", StringComparison.OrdinalIgnoreCase))
                {
                    return XmlHashAlgorithm.Sha1;
                }

                return XmlHashAlgorithm.Sha256;
            }

            // The match is case-sensitive, so a lowercase "sha1" falls to the default and yields
            // SHA-256.
            switch (hashAlgorithmXml)
            {
                case "SHA256":
                    return XmlHashAlgorithm.Sha256;
                case "SHA1":
                    return XmlHashAlgorithm.Sha1;
                default:
                    return XmlHashAlgorithm.Sha256;
            }
        }

        public static bool Verify(XmlDocument signedDocument, X509Certificate2 cert)
        {
            // The search covers the whole document, including signatures nested anywhere below the
            // root.
            var signatures = signedDocument.GetElementsByTagName("Signature", XmlDsigNamespace);
            if (signatures.Count == 0)
            {
                return false;
            }

            // Verify EVERY signature, require all true — prevents a forged second Signature appended after
            // a genuine one from passing (signature-wrapping / tamper risk).
            foreach (XmlElement sigElement in signatures)
            {
                var signedXml = new SignedXml(signedDocument);
                signedXml.LoadXml(sigElement);
                // The true argument checks only the signature value against the certificate's key
                // and skips certificate chain validation.
                if (!signedXml.CheckSignature(cert, true))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Example: with "proid" and "proid-2" both present, the loop tries "proid-2", then returns
        /// "proid-3".
        /// </summary>
        private static string UniqueId(XmlDocument document, string baseId)
        {
            var id = baseId;
            var index = 2;
            while (IdExists(document, id))
            {
                id = baseId + "-" + index.ToString(CultureInfo.InvariantCulture);
                index++;
            }

            return id;
        }

        private static bool IdExists(XmlDocument document, string id)
        {
            // Only attributes named exactly "Id" count, and the id is placed directly inside the
            // XPath literal.
            return document.SelectSingleNode("//*[@Id='" + id + "']") != null;
        }

        private static DataObject BuildTimeStampObject(XmlDocument document, XmlSignOptions options, string signatureId, string timeStampId)
        {
            var signatureProperties = document.CreateElement("SignatureProperties");
            var signatureProperty = document.CreateElement("SignatureProperty");
            signatureProperty.SetAttribute("Target", "#" + signatureId);
            signatureProperties.AppendChild(signatureProperty);

            // IsTvan decides whether SigningTime goes in the XML-DSig namespace or the invoice
            // namespace.
            var signingTime = options.IsTvan
                ? document.CreateElement("SigningTime", XmlDsigNamespace)
                : document.CreateElement("SigningTime", HoaDonNamespace);
            signingTime.InnerText = FormatSigningTime(options.SigningTime);
            signatureProperty.AppendChild(signingTime);

            // The wrapper element is only a holder: its child list becomes DataObject.Data, so the
            // wrapper itself is not written into the signature.
            var objectElement = document.CreateElement("wrapper");
            objectElement.AppendChild(signatureProperties);

            return new DataObject
            {
                Id = timeStampId,
                Data = objectElement.ChildNodes,
            };
        }

        private static KeyInfo BuildKeyInfo(X509Certificate2 cert)
        {
            var x509Data = new KeyInfoX509Data();
            // KeyInfo carries both the subject name and the full certificate, so a verifier can
            // read the signer from the signed XML.
            x509Data.AddSubjectName(cert.Subject);
            x509Data.AddCertificate(cert);

            var keyInfo = new KeyInfo();
            keyInfo.AddClause(x509Data);
            return keyInfo;
        }

        private static string FormatSigningTime(DateTime value)
        {
            // No offset or zone designator is written; the value is formatted as given, whatever
            // its DateTimeKind.
            return value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        // The primary XPath is always tried first and a node it finds is returned as-is. Only when it
        // matches NO node on a TVAN path (HSoThueDTu / DKyThueDTu) is it retried with a localName
        // wildcard rewrite, which sidesteps namespace prefix collisions.
        private static XmlNode SelectSignNode(XmlDocument document, string xpath)
        {
            var node = document.SelectSingleNode(xpath);
            if (node != null || !IsTvanNode(xpath))
            {
                return node;
            }

            // Reached only when the primary XPath found nothing and the path mentions HSoThueDTu
            // or DKyThueDTu in any case.
            return document.SelectSingleNode(ToLocalNameXPath(xpath));
        }

        private static bool IsTvanNode(string xpath)
        {
            if (xpath == null)
            {
                return false;
            }

            return xpath.IndexOf("HSoThueDTu", StringComparison.OrdinalIgnoreCase) >= 0
                   || xpath.IndexOf("DKyThueDTu", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string ToLocalNameXPath(string xpath)
        {
            if (string.IsNullOrEmpty(xpath))
            {
                return xpath;
            }

            var steps = xpath.Split('/');
            for (var i = 0; i < steps.Length; i++)
            {
                var s = steps[i];
                if (s.Length == 0 || s == "*" || s == "." || s == "..")
                {
                    continue;
                }

                // Skip steps that already carry a predicate / function / namespace prefix / attribute.
                if (s.IndexOf('[') >= 0 || s.IndexOf('(') >= 0 || s.IndexOf(':') >= 0 || s.IndexOf('@') >= 0)
                {
                    continue;
                }

                steps[i] = "*[local-name()='" + s + "']";
            }

            return string.Join("/", steps);
        }
    }
}
