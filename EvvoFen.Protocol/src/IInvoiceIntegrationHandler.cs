namespace EvvoFen.Protocol;

/// <summary>
/// After this call the dispatcher returns null; exceptions reach the catch in Dispatch.
/// </summary>
public interface IInvoiceIntegrationHandler
{
    /// <param name="rawJson">Raw JSON body của request gốc.</param>
    /// <param name="action">"exportInvoice" hoặc "cancelInvoice".</param>
    void SendInvoice(string rawJson, string username, string password, string action);
}
