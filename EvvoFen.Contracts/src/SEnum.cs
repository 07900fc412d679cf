/*
 * Option string constants grouped by nested class: alignment, which pages to sign, and how much of
 * the sign date to hide.
 */
namespace EvvoFen.Contracts
{
    public static class SEnum
    {
        public static class ALIGNMENT
        {
            public const string ALIGN_LEFT = "ALIGN_LEFT";
            public const string ALIGN_RIGHT = "ALIGN_RIGHT";
            public const string ALIGN_CENTER = "ALIGN_CENTER";
        }
        public static class PAGESIGN
        {
            /// <summary>
            /// The first and last values omit the PAGESIGN_ prefix that the all value keeps, so
            /// match on the values, not the constant names.
            /// </summary>
            public const string PAGESIGN_FIRST = "PAGE_FIRST";
            public const string PAGESIGN_LAST = "PAGE_LAST";
            public const string PAGESIGN_ALL = "PAGESIGN_ALL";
        }

        // tuỳ chọn ẩn ngày ký
        public static class HienThiNgayKy
        {
            public const string KHONG_AN = "No_Hide";
            public const string AN_GIO_KY = "Hide_Hour_Sign";
            public const string AN_TOAN_BO = "Hide_All";
        }
    }
}
