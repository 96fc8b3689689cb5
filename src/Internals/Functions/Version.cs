using System;

namespace FapiProtocol.Core.Internals.Functions
{
    internal class Version : ProtocolFunction
    {
        public override int ResponseLength => 4;

        internal Version() : base(ProtocolFunctionIdentifier.Version)
        {
        }

        internal uint ResolveProtocolVersion(byte[] answerData)
        {
            return answerData.Length == ResponseLength ? BitConverter.ToUInt32(answerData, 0) : 0;
        }
    }
}
