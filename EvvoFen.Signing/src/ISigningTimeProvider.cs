using System;
using EvvoFen.Contracts;

namespace EvvoFen.Signing
{
    /// <summary>
    /// Resolves the signing timestamp. The host injects a concrete provider; the parsed request date is
    /// passed as the fallback. The client clock is used only for local validity checks
    /// (e.g. certificate-expiry guard), never as the signed time.
    /// </summary>
    public interface ISigningTimeProvider
    {
        /// <summary>
        /// fallback is DateTime.MinValue when the request date is empty or unparseable. Sign
        /// rejects any resolved year below 1990.
        /// </summary>
        DateTime Resolve(DateTime fallback, objFile obj);
    }
}
