using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace EvvoFen.Contracts
{
    /// <summary>
    /// Helpers làm sạch giá trị nhạy cảm trước khi đưa vào log (mask serial, thumbprint, path user).
    /// </summary>
    public static class LogSanitizer
    {
        /// <summary>
        /// Matches only the drive, the Users folder and the single name segment after it, stopping
        /// at a backslash, line break or double quote, so "C:\Users\an\Docs" becomes
        /// "&lt;userprofile&gt;\Docs". Matching ignores case.
        /// </summary>
        private static readonly Regex HomePath = new(@"[A-Za-z]:\\Users\\[^\\\r\n""]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Giữ 4 ký tự cuối, còn lại mask `*`.</summary>
        public static string MaskTail4(string? value)
        {
            // Null and empty both give "" so callers can log the result without a null check.
            if (string.IsNullOrEmpty(value)) return "";
            var v = value!.Trim();
            // Values of four characters or fewer are fully masked so no short value is shown
            // whole; the length is counted after trimming.
            if (v.Length <= 4) return new string('*', v.Length);
            // Example: "ABCDEF12" becomes "****EF12".
            return new string('*', v.Length - 4) + v[^4..];
        }

        /// <summary>Convenience cho cert X509.</summary>
        public static string CertThumbprint(X509Certificate2 cert) => cert.Thumbprint ?? "";

        /// <summary>Thay pattern `C:\Users\<username>\...` bằng `<userprofile>`.</summary>
        public static string ScrubPath(string? text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return HomePath.Replace(text!, "<userprofile>");
        }
    }
}
