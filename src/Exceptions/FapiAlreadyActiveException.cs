namespace FapiProtocol.Core.Exceptions
{
    /// <summary>
    /// Thrown when opening FAPI while a connection is already active.
    /// </summary>
    public sealed class FapiAlreadyActiveException : FapiException
    {
        public FapiAlreadyActiveException() : base("There is already an active FAPI connection.")
        {
        }
    }
}
