/*
 * Same layout as a programming request, header then payload, but the header carries the fragment
 * request code instead.
 */
using System.Linq;

namespace FapiProtocol.Core.Internals.Request
{
    internal class ProgrammingRequestFragment : RequestHeaders
    {
        private readonly byte[] _payload;

        internal ProgrammingRequestFragment(byte sessionToken, byte[] payload) : base(RequestCode.ProgrammingRequestFrag, sessionToken) => _payload = payload;

        /// <summary>
        /// For example, a three-byte payload yields a seven-byte message.
        /// </summary>
        internal override byte[] ToBytes() => base.ToBytes().Concat(_payload).ToArray();
    }
}
