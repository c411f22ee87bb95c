/*
 * Gives unimplemented APIs one exception type that carries the API signature and traces its
 * message as an error on construction. Unavailable's helpers throw it, so a stub can be an
 * expression of any return type.
 */
using System.Diagnostics;

namespace Port.Bridge;

/// <summary>Explicit, traceable absence of a required original service.</summary>
public sealed class BridgeApiUnavailableException : NotSupportedException
{
    public string Api { get; }
    public BridgeApiUnavailableException(string api)
        : base("Desktop bridge API is not implemented: " + api)
    {
        Api = api;
        Trace.TraceError(Message);
    }
}

internal static class Unavailable
{
    internal static T Api<T>(string signature) => throw new BridgeApiUnavailableException(signature);
    internal static void Api(string signature) => throw new BridgeApiUnavailableException(signature);
}
