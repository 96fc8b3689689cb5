namespace FapiProtocol.Core.Internals
{
    /// <summary>
    /// Values are implicit and must match the numbers in the comments.
    /// </summary>
    internal enum ResponseCode
    {
        SessionStarted,             // 00
        SessionClosed,              // 01
        ProgrammingResponse,        // 02
        ErrorInvalidToken,          // 03
        SessionExpired,             // 04
        ProgrammingResponseFrag     // 05
    }
}
