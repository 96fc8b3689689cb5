/*
 * Serializes a programming request as the four-byte header followed directly by the caller's
 * payload bytes, in their given order.
 */
using System.Linq;

namespace FapiProtocol.Core.Internals.Request
{
    internal class ProgrammingRequest : RequestHeaders
    {
        private readonly byte[] _payload;

        internal ProgrammingRequest(byte sessionToken, byte[] payload) : base(RequestCode.ProgrammingRequest, sessionToken) => _payload = payload;

        /// <summary>
        /// Enumerable.Concat throws ArgumentNullException if the payload is null, so a null payload
        /// fails here.
        /// </summary>
        internal override byte[] ToBytes() => base.ToBytes().Concat(_payload).ToArray();
    }
}
