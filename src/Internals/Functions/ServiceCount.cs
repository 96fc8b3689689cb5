namespace FapiProtocol.Core.Internals.Functions
{
    internal class ServiceCount : ProtocolFunction
    {
        public override int ResponseLength => 4;

        internal ServiceCount() : base(ProtocolFunctionIdentifier.GetServicesCount)
        {
        }

        internal byte ResolveServiceCount(byte[] answerData)
        {
            // The count is byte 0. A wrong length gives 0, the same as no services.
            return answerData.Length == ResponseLength ? answerData[0] : (byte)0;
        }
    }
}
