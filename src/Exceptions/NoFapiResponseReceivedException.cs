namespace FapiProtocol.Core.Exceptions
{
    /// <summary>
    /// Thrown with a caller-supplied message when no FAPI answer arrives.
    /// </summary>
    public sealed class NoFapiResponseReceivedException : FapiException
    {
        public NoFapiResponseReceivedException(string message) : base(message)
        {
        }
    }
}
