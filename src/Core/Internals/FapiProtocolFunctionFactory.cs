using FapiProtocol.Core.Contracts;

namespace FapiProtocol.Core.Internals
{
    internal class FapiProtocolFunctionFactory : IFapiProtocolFunctionFactory
    {
    }
}
