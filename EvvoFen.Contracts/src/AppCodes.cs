/*
 * Application code constants; each string value is identical to its constant name.
 */
namespace EvvoFen.Contracts
{
    public static class AppCodes
    {
        public const string BHXH = "BHXH";
        public const string IHD = "IHD";
        public const string SOHOA = "SOHOA";
        public const string IHDTT78 = "IHDTT78";
    }
}
