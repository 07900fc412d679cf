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
    /// Verificación de firmas en documentos PDF y XML: devuelve los datos de cada
    /// certificado firmante y el estado de integridad de la firma.
    /// </summary>
    public sealed class SignatureVerifier
    {
        private const string XmlDsigNamespace = "http://www.w3.org/2000/09/xmldsig#";

        /// <summary>Despacho por extensión: "pdf" -> PDF, cualquier otra cosa -> XML. Cada firma conserva su propio estado.</summary>
        public List<objCerticificate> Verify(string contentBase64, string extension, bool checkOcsp = false)
        {
            var raw = Convert.FromBase64String(contentBase64);
            using var stream = new MemoryStream(raw);
            var extensionLower = (extension ?? "").ToLowerInvariant();

            var certificates = extensionLower.Contains("pdf") ? VerifyPdf(stream, checkOcsp) : VerifyXml(stream, checkOcsp);

            return certificates;
        }

        /// <summary>
        /// Verifica el primer X509Certificate del KeyInfo de cada firma contra esa firma, primero sobre el
        /// documento sin saltos de línea y, si falla, sobre el documento original con espacios preservados.
        /// </summary>
        public List<objCerticificate> VerifyXml(Stream input, bool checkOcsp = false)
        {
            var certificates = new List<objCerticificate>();
            var documentFirma = new XmlDocument { PreserveWhitespace = true };
            using (var reader = XmlReader.Create(input, SafeXmlReaderSettings()))
            {
                documentFirma.Load(reader);
            }
            var innerXml = documentFirma.InnerXml.Trim().Replace("\r", "").Replace("\n", "");

            var xmlDocument = new XmlDocument();
            using (var reader = XmlReader.Create(new StringReader(innerXml), SafeXmlReaderSettings()))
            {
                xmlDocument.Load(reader);
            }
            // Un certificado por firma: con una cadena en el KeyInfo, el del firmante va primero.
            var dsig = new XmlNamespaceManager(xmlDocument.NameTable);
            dsig.AddNamespace("ds", XmlDsigNamespace);
            var x509CertificateList = xmlDocument.SelectNodes("//ds:Signature/ds:KeyInfo/descendant::ds:X509Certificate[1]", dsig);

            // Se recorre en reversa: el índice del certificado casa con la firma en la misma posición.
            for (var index = x509CertificateList.Count - 1; index >= 0; index--)
            {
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
                    // Si falla sobre el documento normalizado, se reintenta sobre el original.
                    certificate.signatureStatus = CheckXmlIntegrity(documentFirma, x509Certificate, index);
                }
                certificates.Add(certificate);
            }

            return certificates;
        }

        // DtdProcessing.Prohibit + XmlResolver null: sin DTD ni entidades externas.
        private static XmlReaderSettings SafeXmlReaderSettings() => new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };

        // Comprueba la firma en la posición indicada con la clave del certificado, sin validar la cadena del certificado.
        private static bool CheckXmlIntegrity(XmlDocument doc, X509Certificate2 cert, int index)
        {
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
        /// PDF: signatureStatus refleja la INTEGRIDAD del documento (SignatureCoversWholeDocument + Verify)
        /// y es el mismo valor para todos los firmantes.
        /// </summary>
        public List<objCerticificate> VerifyPdf(Stream input, bool checkOcsp = false)
        {
            var certificates = new List<objCerticificate>();
            var reader = new PdfReader(input, true);
            try
            {
                var acroFields = reader.AcroFields;
                var signatureNames = acroFields.GetSignatureNames();
                var signStatus = CheckPdfIntegrity(reader);

                // Reversa: la última firma se reporta primero.
                for (var index = signatureNames.Count - 1; index >= 0; index--)
                {
                    var signatureName = signatureNames[index];
                    var signature = acroFields.VerifySignature(signatureName);
                    if (signature?.Certificates == null || signature.Certificates.Length == 0)
                    {
                        continue;
                    }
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

        // Resultado de Verify de la última firma que cubre todo el documento; false si ninguna lo cubre.
        private static bool CheckPdfIntegrity(PdfReader reader)
        {
            var acroFields = reader.AcroFields;
            var result = false;
            foreach (var signatureName in acroFields.GetSignatureNames())
            {
                if (acroFields.SignatureCoversWholeDocument(signatureName))
                {
                    result = acroFields.VerifySignature(signatureName).Verify();
                }
            }
            return result;
        }
    }
}
