#nullable enable
namespace EvvoFen.Contracts
{
    /// <summary>
    /// Response payload; the status fields below report verification results as text.
    /// </summary>
    public class objOuput
    {
        public string? IdSession { get; set; }
        public string? Name { get; set; }
        public string? Content { get; set; }
        public string? UnitNameSign { get; set; }
        /// <summary>loại hình xuất</summary>
        public string? typeView { get; set; }
        //hình thức xuất = 1: Lấy lại file đã được phát hành; 2: Lấy lại file đã huỷ; 3: Điều chỉnh giảm; 4: Điều chỉnh tăng
        public string? hinhthucxuat { get; set; }
        public string? invoice_date { get; set; }

        public string? IssuerName { get; set; }
        /// <summary>kết quả trạng thái cert</summary>
        public string? statusCert { get; set; }
        /// <summary>trạng thái so sánh ngày hiệu lực của cert va ngay ky hd</summary>
        public string? signDateCompareCert { get; set; }
        /// <summary>trạng thái so sánh ngày ký của hóa đơn và ngày xuất hóa đơn</summary>
        public string? signDateCompareInv { get; set; }
        /// <summary>trạng thái file xml</summary>
        public string? statusFileXml { get; set; }
        /// <summary>Người cấp</summary>
        public string? capBoi { get; set; }
        /// <summary> Người ký </summary>
        public string? kyBoi { get; set; }
        /// <summary>thời hạn chứng thư</summary>
        public string? thoiHanChungThu { get; set; }
        public string? thoiGianKyHoaDon { get; set; }
        public string? SignatureSeller { get; set; }
    }
}
