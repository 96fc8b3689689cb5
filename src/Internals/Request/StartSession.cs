/*
 * Serializes a create-session request: a header with token zero, followed by the caller's random
 * id bytes.
 */
using System.Linq;

namespace FapiProtocol.Core.Internals.Request
{
    internal class StartSession : RequestHeaders
    {
        private readonly byte[] _randomId;

        /// <summary>
        /// The token is fixed at zero, so only the random id differs between start requests.
        /// </summary>
        internal StartSession(byte[] randomId) : base(RequestCode.CreateSession, 0x00) => _randomId = randomId;

        internal override byte[] ToBytes() => base.ToBytes().Concat(_randomId).ToArray();
    }
}
