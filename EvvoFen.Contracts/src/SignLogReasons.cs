using System.Collections.Generic;
using System.Linq;

namespace EvvoFen.Contracts
{
    /// <summary>
    /// Mã reason chuẩn cho log khi ký. Nơi gọi dùng pattern: log.Log("signError", BuildMessage(Reason, svc, session, ctx..., human: "..."))
    /// → UI Home tự map ra thông báo tiếng Việt.
    /// </summary>
    public static class SignLogReasons
    {
        // === SIGN pipeline ===
        public const string SignStart = "SIGN_START";
        /// <summary>
        /// Reason codes are matched by the UI to map Vietnamese messages, so changing a string
        /// value breaks that mapping.
        /// </summary>
        public const string SignSuccess = "SIGN_SUCCESS";
        public const string SignInvalidInput = "SIGN_INVALID_INPUT";
        public const string SignUnsupportedFormat = "SIGN_UNSUPPORTED_FORMAT";
        public const string SignNoCert = "SIGN_NO_CERT";
        public const string SignMstMismatch = "SIGN_MST_MISMATCH";
        public const string SignSerialMismatch = "SIGN_SERIAL_MISMATCH";
        public const string SignDateInvalid = "SIGN_DATE_INVALID";
        public const string SignCertExpired = "SIGN_CERT_EXPIRED";
        public const string SignImageMissing = "SIGN_IMAGE_MISSING";
        public const string SignEngineRetry = "SIGN_ENGINE_RETRY";
        public const string SignEngineError = "SIGN_ENGINE_ERROR";

        // === SIGN pipeline (timeline diagnostic step) ===
        public const string SignCertAcquired = "SIGN_CERT_ACQUIRED";
        /// <summary>
        /// Timeline steps record progress through a single signing run.
        /// </summary>
        public const string SignDecoded = "SIGN_DECODED";
        public const string SignEngineDone = "SIGN_ENGINE_DONE";
        public const string SignTimeOk = "SIGN_TIME_OK";
        /// <summary>
        /// Logged when the signing time cannot be taken from the normal source and a fallback is
        /// used.
        /// </summary>
        public const string SignTimeFallback = "SIGN_TIME_FALLBACK";

        // === CERT (Home management API) ===
        public const string CertNotFound = "CERT_NOT_FOUND";
        public const string CertError = "CERT_ERROR";

        // === OTHER services ===
        public const string StartAppFailed = "STARTAPP_FAILED";
        public const string AutoUpdateFailed = "AUTOUPDATE_FAILED";

        // === APP-LEVEL events (lifecycle + HTTP endpoint) ===
        /// <summary>Sự kiện khởi động/lifecycle của Home app hoặc sub-app (Launcher, Printer).</summary>
        public const string AppStart = "APP_START";
        /// <summary>Sự kiện endpoint webserver chạy nhưng cô lập — sai method, JSON malformed, xử lý request bị exception.</summary>
        public const string WsError = "WS_ERROR";

        // === Dispatcher catch-all ===
        /// <summary>Sự kiện exception bắt ở Dispatcher (catch-all cho lỗi bất ngờ).</summary>
        public const string DispatchError = "DISPATCH_ERROR";
        /// <summary>Sự kiện exception khi chuyển HTML→PDF.</summary>
        public const string ConvertError = "CONVERT_ERROR";

        /// <summary>
        /// Tạo message chuẩn cho log:<br/>
        /// <c>[SVC][REASON] session=... ctx=... — human</c>
        /// </summary>
        public static string BuildMessage(string reason, string svc, string session, IEnumerable<(string Key, string Value)> ctx, string human)
        {
            // Service and reason always come first in brackets so log lines can be filtered by
            // prefix.
            var parts = new List<string> { $"[{svc}][{reason}]" };
            // An empty session is left out instead of writing "session=".
            if (!string.IsNullOrEmpty(session)) parts.Add($"session={session}");
            // A null ctx is allowed; pairs with an empty value are dropped, so ("mst","") adds
            // nothing.
            if (ctx != null) parts.AddRange(ctx.Where(c => !string.IsNullOrEmpty(c.Value)).Select(c => $"{c.Key}={c.Value}"));
            // Example: BuildMessage("SIGN_START","Sign","s1",[("ext","pdf")],"ok") gives
            // "[Sign][SIGN_START] session=s1 ext=pdf — ok".
            return string.Join(" ", parts) + (string.IsNullOrEmpty(human) ? "" : $" — {human}");
        }
    }
}
