namespace FapiProtocol.Core.Exceptions
{
    /// <summary>
    /// Thrown when an operation needs a connected device and none is connected.
    /// </summary>
    public sealed class FapiDeviceNotConnectedException : FapiException
    {
        public FapiDeviceNotConnectedException() : base("Device is not connected.")
        {
        }
    }
}
