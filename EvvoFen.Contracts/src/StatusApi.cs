/*
 * Lower-case status constants; C# == string comparison against them is case-sensitive.
 */
namespace EvvoFen.Contracts
{
    public static class StatusApi
    {
        public const string Success = "success";
        public const string Error = "error";
    }
}
