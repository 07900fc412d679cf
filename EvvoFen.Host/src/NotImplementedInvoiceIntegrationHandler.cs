using EvvoFen.Protocol;

namespace EvvoFen.Host;

/// <summary>
/// Handler mặc định command <c>SendInvoice</c>: không làm gì.
/// </summary>
internal sealed class NotImplementedInvoiceIntegrationHandler
    : IInvoiceIntegrationHandler
{
    /// <summary>
    /// Accepts every SendInvoice and drops it. Nothing is sent or thrown.
    /// </summary>
    public void SendInvoice(string rawJson, string username, string password, string action)
    {
    }
}
