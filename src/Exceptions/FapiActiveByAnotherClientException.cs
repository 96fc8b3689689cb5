namespace FapiProtocol.Core.Exceptions
{
    /// <summary>
    /// Thrown when closing a FAPI connection that another client opened.
    /// </summary>
    public sealed class FapiActiveByAnotherClientException : FapiException
    {
        public FapiActiveByAnotherClientException() : base("FAPI connection was activated by another client. Not allowed to close it.")
        {
        }
    }
}
