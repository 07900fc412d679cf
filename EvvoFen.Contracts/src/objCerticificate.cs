/*
 * Property bag describing a certificate and its check results; every field is a nullable string
 * except signatureStatus, which is a bool.
 */
#nullable enable
namespace EvvoFen.Contracts
{
    public class objCerticificate
    {
        public string? serialNumber { get; set; }
        public string? subjectDN { get; set; }
        public string? issuer { get; set; }
        public string? expriteDate { get; set; }
        public string? effectDate { get; set; }
        public bool signatureStatus { get; set; }
        public string? certStatus { get; set; } // check OCSP
        public string? certStatusCRL { get; set; }  // check CRL
    }
}
