using FapiProtocol.Core.Models;

namespace FapiProtocol.Core.Exceptions
{
    /// <summary>
    /// Base for authentication failures that carry the device's error code. Catch this type to
    /// handle all of them together.
    /// </summary>
    public abstract class FapiAuthenticationException : FapiException
    {
        public int ErrorCode { get; }

        protected FapiAuthenticationException(int errorCode) : base($"FAPI Authentication request failed with error code {errorCode}")
        {
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// Raised for FapiErrorCode.ErrorAuthFailed.
    /// </summary>
    public sealed class FapiAuthenticationFailedException : FapiAuthenticationException
    {
        public FapiAuthenticationFailedException() : base((int)FapiErrorCode.ErrorAuthFailed)
        {
        }
    }

    public sealed class FapiAuthenticationInvalidException : FapiAuthenticationException
    {
        public FapiAuthenticationInvalidException() : base((int)FapiErrorCode.ErrorAuthInvalid)
        {
        }
    }

    /// <summary>
    /// Derives from FapiException directly, so a catch of FapiAuthenticationException does not see
    /// a wrong-length answer.
    /// </summary>
    public sealed class FapiAuthenticationResponseInvalidException : FapiException
    {
        public int ActualAnswerLength { get; }

        public FapiAuthenticationResponseInvalidException(int actualAnswerLength) : base($"FAPI Authentication response did not match the expected length. Actual length: {actualAnswerLength}")
        {
            ActualAnswerLength = actualAnswerLength;
        }
    }

    public sealed class FapiCertificateExpiredException : FapiAuthenticationException
    {
        public FapiCertificateExpiredException() : base((int)FapiErrorCode.ErrorCertExpired)
        {
        }
    }

    /// <summary>
    /// Keeps the raw code when it matches none of the known authentication errors.
    /// </summary>
    public sealed class FapiUnknownAuthenticationErrorException : FapiAuthenticationException
    {
        public FapiUnknownAuthenticationErrorException(int errorCode) : base(errorCode)
        {
        }
    }
}
