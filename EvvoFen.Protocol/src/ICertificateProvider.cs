/*
 * Declares listing available X509 certificates, choosing one for signing from a given list,
 * remembering a chosen certificate and clearing that remembered choice.
 */
using System.Security.Cryptography.X509Certificates;

namespace EvvoFen.Protocol;

public interface ICertificateProvider
{
    IReadOnlyList<X509Certificate2> GetAvailableCertificates();

    X509Certificate2? SelectForSigning(IReadOnlyList<X509Certificate2> selections);

    void RememberSigningCertificate(X509Certificate2 cert);

    void InvalidateSigningCache();
}
