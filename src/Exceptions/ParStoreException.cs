namespace FapiProtocol.Core.Exceptions
{
    /// <summary>
    /// Carries a caller-supplied message for ParStore failures.
    /// </summary>
    public sealed class ParStoreException : FapiException
    {
        public ParStoreException(string message) : base(message)
        {
        }
    }
}
