namespace FapiProtocol.Core.Internals.Functions
{
    /// <summary>
    /// Values are shifted left by 3 into one byte, so each must stay below 32.
    /// </summary>
    internal enum ProtocolFunctionIdentifier : byte
    {
        Version = 0,
        GetServicesCount = 0x0D,
        DiscoverServices = 0x01,
        Authenticate = 0x0C
    }
}
