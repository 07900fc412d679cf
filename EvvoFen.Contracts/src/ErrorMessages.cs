/*
 * Fixed Vietnamese error texts returned to callers, kept as constants so the wording matches
 * everywhere; as const fields they are copied into calling assemblies at build time, so changing a
 * text means rebuilding those callers.
 */
namespace EvvoFen.Contracts
{
    /// <summary>
    /// Bộ hằng số thông báo lỗi trả về cho webkit/JS callback.
    /// Dùng hằng số này để đảm bảo nội dung nhất quán giữa các nơi trả lỗi.
    /// </summary>
    public static class ErrorMessages
    {
        /// <summary>
        /// Missing app code, invalid input and missing input are separate texts, so the caller can
        /// tell which check failed.
        /// </summary>
        public const string AppCodeMissing = "Mã ứng dụng chưa có!";
        public const string InputDataInvalid = "Dữ liệu đầu vào không hợp lệ!";
        public const string InputDataMissing = "Dữ liệu đầu vào chưa có!";
        public const string WsLinkNotFound = "Link ws không tồn tại";
        public const string LoginInfoInvalid = "Thông tin đăng nhập không chính xác";
        public const string UsbTokenNotConnected = "Đơn vị chưa kết nối thiết bị (usb token) chữ ký số với máy tính.";
        public const string AppNotFound = "Ứng dụng không tồn tại";
        public const string NoCertificateSelected = "Chưa chọn chữ ký số!";
        /// <summary>
        /// This is the only entry with an embedded CRLF, so it displays across two lines.
        /// </summary>
        public const string CertificateExpired = "Thông tin chứng thư đã hết hạn.\r\nĐề nghị kiểm tra lại.";
        public const string SignDateInvalid = "Ngày ký không hợp lệ.";
        /// <summary>
        /// This is the general certificate mismatch; the next constant covers only the tax code
        /// case.
        /// </summary>
        public const string CertificateInfoMismatch = "Thông tin chứng thư không đúng thông tin đã đăng ký.";
        public const string CertificateTaxcodeMismatch = "Thông tin mã số thuế trong chứng thư không khớp với thông tin đã đăng ký.";
        public const string UnsupportedFileFormat = "Chỉ hỗ trợ ký file định dạng pdf, xml";
        public const string SignatureImageMissing = "Thiếu file ảnh chữ ký số";

        public const string ViewInvoiceNotSupported = "Chức năng xem trước hoá đơn không còn hỗ trợ trên EvvoFen.";
        public const string PrintFileHtmlNotSupported = "Chức năng in file html chưa được hỗ trợ.";
    }
}
