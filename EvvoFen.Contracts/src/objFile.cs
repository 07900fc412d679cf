/*
 * Request payload for signing and printing a file; every property is a nullable string, even
 * flag-like and numeric ones, so parsing and defaults fall to the code that reads it.
 */
#nullable enable
namespace EvvoFen.Contracts
{
    public class objFile
    {
        public string? IdSession { get; set; }
        public string? SerialNumber { get; set; }
        /// <summary>
        /// Held as one string, separate from SerialNumber; any list format is up to the reader.
        /// </summary>
        public string? ListSerialNumber { get; set; }
        public string? Taxcode { get; set; }
        public string? Name { get; set; }
        public string? Content { get; set; }
        public string? ImageSign { get; set; }
        public string? Extension { get; set; }
        public string? DateSign { get; set; }
        public string? NodeSign { get; set; }
        public string? IdSigner { get; set; }
        /// <summary>
        /// SEnum holds matching option constants for these three fields, but nothing here limits
        /// the fields to those values.
        /// </summary>
        public string? Alignment { get; set; }
        public string? PageSign { get; set; }
        public string? DisplaySignDate { get; set; }
        public string? SignPosition { get; set; }
        public string? GetCert { get; set; } //giam sat gui 
        public string? SignedBy { get; set; }
        public string? SignXmlByTax { get; set; } //giam sat gui
        public string? AppCode { get; set; }
        public string? HideText { get; set; }
        /// <summary>
        /// Flags such as isTT78 and isCheckOCSP are strings, not bools, so null, empty and
        /// arbitrary text must be handled when read.
        /// </summary>
        public string? isTT78 { get; set; }
        public string? isCheckOCSP { get; set; }
        // thêm loại hình xuất hóa đơn
        public string? typeView { get; set; }
        public string? hinhthucxuat { get; set; }
        public string? invoice_date { get; set; }
        // thêm trường mô tả file và chữ ký người bán
        public string? Description { get; set; }
        public string? SignatureSeller { get; set; }
        public string? isNotVerifyCert { get; set; }
        public string? isNotCheckSerialNumber { get; set; }
        public string? isTimeStamp { get; set; }
        public string? hashAlgorithm { get; set; }
        public string? hashAlgorithmXml { get; set; }
        // Bổ sung trong objFile cho luồng ký
        public string? is_not_check_expired { get; set; }
        // Bổ sung cho luồng in
        public string? name_printer { get; set; }
        /// <summary>
        /// The copy count is a string and must be parsed before use.
        /// </summary>
        public string? number_print { get; set; }
        public string? paper_size { get; set; }
    }
}
