/*
 * Nullable-string property bag for certificate data; dates and content are kept as strings, so
 * their formats are set by whoever fills them.
 */
#nullable enable
namespace EvvoFen.Contracts
{
    public class objChungThu
    {
        public string? SerialNumber { get; set; }
        public string? Issuer { get; set; }
        public string? FriendlyName { get; set; }
        public string? MST { get; set; }
        public string? CMND { get; set; }
        public string? DateFrom { get; set; }
        public string? DateTo { get; set; }
        public string? CertContent { get; set; }
    }
}
