using System.Collections.Generic;
using System.Linq;
using FapiProtocol.Core.Models;
using RENBEVIA.Foundation.Logger;

namespace FapiProtocol.Core.Internals.Functions
{
    internal class Services : ProtocolFunction
    {
        private readonly byte _fromIndex;
        private readonly byte _toIndex;

        /// <summary>
        /// Four bytes per service, so from 0 to 9 expects 40 bytes.
        /// </summary>
        public override int ResponseLength => (_toIndex + 1 - _fromIndex) * 4;

        internal Services(byte fromIndex, byte toIndex) : base(ProtocolFunctionIdentifier.DiscoverServices)
        {
            _fromIndex = fromIndex;
            _toIndex = toIndex;
        }

        internal IEnumerable<FapiContract> GetContractVersions(byte[] answerData)
        {
            // Any length mismatch yields no contracts instead of a partial list.
            if (answerData.Length != ResponseLength)
            {
                return Enumerable.Empty<FapiContract>();
            }

            var fapiContracts = new List<FapiContract>();
            while (answerData.Any())
            {
                var contractData = answerData.Take(4).ToArray();
                // Byte 3 is an error code; one bad entry discards the whole list.
                if (contractData[3] != 0)
                {
                    Log.Warning($"Error {contractData[3]} occurred during readout!");
                    return Enumerable.Empty<FapiContract>();
                }

                var id = contractData[0];
                var majorVersion = contractData[1];
                var minorVersion = contractData[2];
                fapiContracts.Add(new FapiContract(id, majorVersion, minorVersion));
                answerData = answerData.Skip(4).ToArray();
            }

            return fapiContracts;
        }

        internal override byte[] ToBytes()
        {
            // The low 5 bits of each index sit in bits 3 to 7, and the top 3 bits spill into the
            // next byte. From 0 to 9 gives 00 48 00 08.
            return new[]
            {
                (byte)0x00,
                (byte)(_toIndex << 3),
                (byte)((_fromIndex << 3) | (_toIndex >> 5)),
                (byte)(((byte)ProtocolFunctionIdentifier << 3) | (_fromIndex >> 5))
            };
        }
    }
}
