/*
 * Declares launching something from an already Base64-decoded path string.
 */
namespace EvvoFen.Protocol;

public interface IStartAppRunner
{
    void Start(string decodedPath);
}
