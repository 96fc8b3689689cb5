namespace FapiProtocol.Core.Exceptions
{
    /// <summary>
    /// Thrown when a session answer cannot be accepted.
    /// </summary>
    public sealed class ReceivedInvalidSessionResponseException : FapiException
    {
        public ReceivedInvalidSessionResponseException() : base("Received an invalid session response.")
        {
        }
    }
}
