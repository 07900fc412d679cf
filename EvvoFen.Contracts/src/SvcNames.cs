/*
 * Service name constants whose values are not uniformly cased (Getversion, viewInvoice, Sign), so
 * match the exact strings rather than deriving them from the constant names.
 */
namespace EvvoFen.Contracts
{
    public static class SvcNames
    {
        public const string Sign = "Sign";
        public const string GetVersion = "Getversion";
        public const string GetCertificate = "GetCertificate";
        public const string StartApp = "StartApp";
        public const string ViewInvoice = "viewInvoice";
        public const string VerifySignature = "verifySignature";
        public const string ConvertToPdf = "convertToPdf";
        public const string PrintFileHtml = "printFileHtml";
    }
}
