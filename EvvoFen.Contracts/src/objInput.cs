#nullable enable
namespace EvvoFen.Contracts
{
    /// <summary>
    /// Top-level request; SvcName picks the service from SvcNames and Data carries its payload.
    /// </summary>
    public class objInput
    {
        // thongtinphanmem
        public string? AppCode { get; set; }
        // thong tin dich vu
        public string? SvcName { get; set; }
        // Lay serialnumber chon
        public objFile? Data { get; set; }
        // Tên thư mục chứa app chính.
        public string? PathStartApp { get; set; }
    }
}
