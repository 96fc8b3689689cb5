namespace FapiProtocol.Core.Exceptions
{
    /// <summary>
    /// Raised when the link drops while a FAPI answer is still pending.
    /// </summary>
    public sealed class DisconnectedWhileAwaitingFapiResponseException : FapiException
    {
        public DisconnectedWhileAwaitingFapiResponseException() : base("Device disconnected while we are awaiting a FAPI response.")
        {
        }
    }
}
