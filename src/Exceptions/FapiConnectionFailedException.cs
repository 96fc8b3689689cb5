namespace FapiProtocol.Core.Exceptions
{
    /// <summary>
    /// Thrown when the FAPI connection cannot be started.
    /// </summary>
    public sealed class FapiConnectionFailedException : FapiException
    {
        public FapiConnectionFailedException() : base("Could start FAPI connection.")
        {
        }
    }
}
