/*
 * Declares signing of an objFile payload for an app code and service name.
 */
using EvvoFen.Contracts;

namespace EvvoFen.Protocol;

public interface ISigningHandler
{
    HandlerResult Sign(objFile data, string appCode, string svcName);
}
