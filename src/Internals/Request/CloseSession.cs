/*
 * Builds the close-session request: a bare four-byte header carrying the session token.
 */
namespace FapiProtocol.Core.Internals.Request
{
    internal class CloseSession : RequestHeaders
    {
        internal CloseSession(byte sessionToken) : base(RequestCode.CloseSession, sessionToken)
        {
        }
    }
}
