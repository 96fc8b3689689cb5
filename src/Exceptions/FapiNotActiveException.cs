namespace FapiProtocol.Core.Exceptions
{
    /// <summary>
    /// Thrown when an operation needs an active FAPI connection.
    /// </summary>
    public sealed class FapiNotActiveException : FapiException
    {
        public FapiNotActiveException() : base("There is no active FAPI connection.")
        {
        }
    }
}
