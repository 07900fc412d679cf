/*
 * Declares three preview operations that each take an objFile payload and service name and return
 * a HandlerResult.
 */
using EvvoFen.Contracts;

namespace EvvoFen.Protocol;

public interface IPreviewHandler
{
    HandlerResult ViewInvoice(objFile data, string appCode, string svcName);
    HandlerResult PrintFileHtml(string svcName, objFile data);
    HandlerResult ConvertToPdf(objFile data, string appCode, string svcName);
}
