using FapiProtocol.Core.Exceptions;

namespace FapiProtocol.Core.Internals.Accessory
{
    /// <summary>
    /// Keeps an ErrorCode beside the message for callers that branch on the cause.
    /// </summary>
    internal class CodingException : FapiException
    {
        public ErrorCode ErrorCode { get; }

        public CodingException(ErrorCode errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
