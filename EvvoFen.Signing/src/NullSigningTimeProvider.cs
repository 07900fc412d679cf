using EvvoFen.Contracts;

namespace EvvoFen.Signing;

/// <summary>
/// Baseline provider: no remote time, identity on the fallback.
/// </summary>
public sealed class NullSigningTimeProvider : ISigningTimeProvider
{
    public static readonly NullSigningTimeProvider Instance = new();

    /// <summary>
    /// Ignores obj and returns fallback unchanged.
    /// </summary>
    public System.DateTime Resolve(System.DateTime fallback, objFile obj) => fallback;
}
