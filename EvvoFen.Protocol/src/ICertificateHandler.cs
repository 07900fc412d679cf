/*
 * Declares lookup of certificate information for a named service, returning a HandlerResult.
 */
namespace EvvoFen.Protocol;

public interface ICertificateHandler
{
    HandlerResult GetCertificate(string svcName);
}
