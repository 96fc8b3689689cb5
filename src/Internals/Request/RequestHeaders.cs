/*
 * Base for every outgoing request: it stores a request code and session token and serializes them
 * as a four-byte header, which subclasses extend by appending their own bytes. The static
 * factories construct each concrete request kind.
 */
namespace FapiProtocol.Core.Internals.Request
{
    internal abstract class RequestHeaders
    {
        private readonly RequestCode _requestCode;
        private readonly byte _sessionToken;

        protected RequestHeaders(RequestCode requestCode, byte sessionToken)
        {
            _requestCode = requestCode;
            _sessionToken = sessionToken;
        }

        internal static CloseSession CloseSession(byte sessionToken) => new CloseSession(sessionToken);

        internal static ProgrammingRequest ProgrammingRequest(byte sessionToken, byte[] payload) =>
            new ProgrammingRequest(sessionToken, payload);

        internal static ProgrammingRequestFragment ProgrammingRequestFragment(byte sessionToken, byte[] payload) =>
            new ProgrammingRequestFragment(sessionToken, payload);

        /// <summary>
        /// Takes no session token; StartSession fixes the token at zero.
        /// </summary>
        internal static StartSession StartSession(byte[] randomId) => new StartSession(randomId);

        /// <summary>
        /// Byte 0 is the request code cast to a byte, byte 1 is the session token, and bytes 2 and
        /// 3 are always zero. Overrides call this first and append after it.
        /// </summary>
        internal virtual byte[] ToBytes() => new[]
        {
            (byte)_requestCode,
            _sessionToken,
            (byte)0x00,
            (byte)0x00
        };
    }
}
