namespace FapiProtocol.Core.Models
{
    /// <summary>
    /// Defines the FAPI error codes based on FAPI specification section 4.3.2.2 
    /// </summary>
    public enum FapiErrorCode : byte
    {
        /// <summary>
        /// Zero is success. Authenticate compares the first answer byte with these values and turns
        /// 11, 12 and 13 into specific exceptions, so keep the numbers fixed.
        /// </summary>
        None = 0,

        /// <summary>
        /// The targeted service is configured not to accept that command.
        /// </summary>
        ErrorAccessDenied = 1,

        /// <summary>
        /// The command index is invalid.
        /// </summary>
        ErrorInvalidIndex = 2,

        /// <summary>
        /// The value ID is unknown.
        /// </summary>
        ErrorUnknownValueId = 3,

        /// <summary>
        /// The service ID is unknown.
        /// </summary>
        ErrorUnknownServiceId = 4,

        /// <summary>
        /// The service did not recognize the packet identifier.
        /// </summary>
        ErrorProtocolError = 5,

        /// <summary>
        /// Surpressed due to errors in the argument values.
        /// </summary>
        ErrorCmdDispatchFailure = 6,

        /// <summary>
        /// The model binary is erroneous.
        /// </summary>
        ErrorInvalidModelBinary = 7,

        /// <summary>
        /// The length of the packet is incorrect.
        /// </summary>
        ErrorWrongPacketLength = 8,

        /// <summary>
        /// Invalid human presence/authentication level combination.
        /// </summary>
        ErrorInvalidHp = 9,

        /// <summary>
        /// The command sequence could not be established or has been aborted.
        /// </summary>
        ErrorSequenceAborted = 10,

        // Authentication Failed
        ErrorAuthFailed = 11,

        // Authentication Invalid
        ErrorAuthInvalid = 12,

        // Certificate Expired
        ErrorCertExpired = 13,

        // ECU internal error
        ModelErrorInternalError = 14,

        // Human Presence = true is used twice in one command sequence
        ErrorInvalidUseOfHpIndependent = 15,

        // The authentication level is insufficient for the requested service
        // or information.
        InsufficientAuthLevel = 16,

        // The telegram reception or telegram response failed (internally also
        // known as "failure due to timeout").
        WriteReadFailure = 17,
    }
}
