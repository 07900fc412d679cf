using EvvoFen.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using iTextSharp.text.pdf;

namespace EvvoFen.Signing
{
    /// <summary>
    /// Verifies the signatures in PDF and XML documents: returns the details of each signing
    /// certificate and the integrity status of its signature.
    /// </summary>
    public sealed class SignatureVerifier
    {
        private const string XmlDsigNamespace = "http://www.w3.org/2000/09/xmldsig#";

        /// <summary>Dispatches by extension: "pdf" -> PDF, anything else -> XML. Each signature keeps its own status.</summary>
        public List<objCerticificate> Verify(string contentBase64, string extension, bool checkOcsp = false)
        {
            // Malformed base64 throws FormatException before any parsing.
            var raw = Convert.FromBase64String(contentBase64);
            using var stream = new MemoryStream(raw);
            // A null extension counts as XML. Because of Contains, any extension text holding
            // "pdf" goes to the PDF path.
            var extensionLower = (extension ?? "").ToLowerInvariant();

            return extensionLower.Contains("pdf") ? VerifyPdf(stream, checkOcsp) : VerifyXml(stream, checkOcsp);
        }

        /// <summary>
        /// Verifies the first X509Certificate of each signature's KeyInfo against that signature, first on the
        /// document without line breaks and, if that fails, on the original document with whitespace preserved.
        /// </summary>
        public List<objCerticificate> VerifyXml(Stream input, bool checkOcsp = false)
        {
            var certificates = new List<objCerticificate>();
            // Whitespace is kept here so the fallback check sees the document as received.
            var originalDocument = new XmlDocument { PreserveWhitespace = true };
            using (var reader = XmlReader.Create(input, SafeXmlReaderSettings()))
            {
                originalDocument.Load(reader);
            }
            // CR and LF are removed everywhere, text content included, and the copy loads without
            // PreserveWhitespace. Signatures computed over the compact form pass on this copy.
            var innerXml = originalDocument.InnerXml.Trim().Replace("\r", "").Replace("\n", "");

            var xmlDocument = new XmlDocument();
            using (var reader = XmlReader.Create(new StringReader(innerXml), SafeXmlReaderSettings()))
            {
                xmlDocument.Load(reader);
            }
            // One certificate per signature: with a chain in the KeyInfo, the signer's comes first.
            var dsig = new XmlNamespaceManager(xmlDocument.NameTable);
            dsig.AddNamespace("ds", XmlDsigNamespace);
            // Index pairing with CheckXmlIntegrity holds only while every Signature's KeyInfo
            // carries an X509Certificate. Both lists are in document order.
            var x509CertificateList = xmlDocument.SelectNodes("//ds:Signature/ds:KeyInfo/descendant::ds:X509Certificate[1]", dsig);

            // Walked in reverse: the certificate's index matches the signature at the same position.
            for (var index = x509CertificateList.Count - 1; index >= 0; index--)
            {
                // A malformed certificate string throws and ends the whole verification.
                var x509Certificate = new X509Certificate2(Convert.FromBase64String(x509CertificateList[index].InnerText));
                var certificate = new objCerticificate
                {
                    serialNumber = x509Certificate.SerialNumber,
                    subjectDN = x509Certificate.Subject,
                    issuer = x509Certificate.Issuer,
                    expriteDate = x509Certificate.NotAfter.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    effectDate = x509Certificate.NotBefore.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    signatureStatus = CheckXmlIntegrity(xmlDocument, x509Certificate, index),
                    certStatusCRL = "GOOD",
                    certStatus = "GOOD"
                };
                if (!certificate.signatureStatus)
                {
                    // If it fails on the normalized document, it is retried on the original.
                    certificate.signatureStatus = CheckXmlIntegrity(originalDocument, x509Certificate, index);
                }
                certificates.Add(certificate);
            }

            return certificates;
        }

        // DtdProcessing.Prohibit + XmlResolver null: no DTD and no external entities.
        private static XmlReaderSettings SafeXmlReaderSettings() => new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };

        // Checks the signature at the given position with the certificate's key, without validating the certificate chain.
        private static bool CheckXmlIntegrity(XmlDocument doc, X509Certificate2 cert, int index)
        {
            // Document order, nested signatures included, matching the XPath in VerifyXml.
            var signatureNodes = doc.GetElementsByTagName("Signature", XmlDsigNamespace);
            if (index < 0 || index >= signatureNodes.Count)
            {
                return false;
            }
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)signatureNodes[index]!);
            return signedXml.CheckSignature(cert, verifySignatureOnly: true);
        }

        /// <summary>
        /// PDF: signatureStatus reflects the INTEGRITY of the document (SignatureCoversWholeDocument + Verify)
        /// and is the same value for every signer.
        /// </summary>
        public List<objCerticificate> VerifyPdf(Stream input, bool checkOcsp = false)
        {
            var certificates = new List<objCerticificate>();
            var reader = new PdfReader(input, true);
            try
            {
                var acroFields = reader.AcroFields;
                var signatureNames = acroFields.GetSignatureNames();
                // Computed once, so every entry gets the same status whichever signer it
                // describes.
                var signStatus = CheckPdfIntegrity(reader);

                // Reverse: the last signature is reported first.
                for (var index = signatureNames.Count - 1; index >= 0; index--)
                {
                    var signatureName = signatureNames[index];
                    var signature = acroFields.VerifySignature(signatureName);
                    // Signatures without certificates are skipped, so the list can be shorter than
                    // the signature count.
                    if (signature?.Certificates == null || signature.Certificates.Length == 0)
                    {
                        continue;
                    }
                    // Takes the first certificate the signature carries.
                    var x509 = new X509Certificate2(signature.Certificates[0].GetEncoded());
                    var certificate = new objCerticificate
                    {
                        serialNumber = x509.SerialNumber,
                        issuer = x509.Issuer,
                        expriteDate = x509.NotAfter.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        effectDate = x509.NotBefore.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        subjectDN = x509.Subject,
                        signatureStatus = signStatus,
                        certStatusCRL = "GOOD",
                        certStatus = "GOOD"
                    };
                    certificates.Add(certificate);
                }
            }
            finally
            {
                reader.Close();
            }
            return certificates;
        }

        // Verify result of the last signature that covers the whole document; false if none covers it.
        private static bool CheckPdfIntegrity(PdfReader reader)
        {
            var acroFields = reader.AcroFields;
            var result = false;
            foreach (var signatureName in acroFields.GetSignatureNames())
            {
                // Each covering signature overwrites result, so the last one in GetSignatureNames
                // order decides. Signatures that don't cover the whole document are never
                // verified.
                if (acroFields.SignatureCoversWholeDocument(signatureName))
                {
                    result = acroFields.VerifySignature(signatureName).Verify();
                }
            }
            return result;
        }
    }
}
