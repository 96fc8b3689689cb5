namespace FapiProtocol.Core.Contracts
{
    public interface IFapiProtocolFunctionFactory
    {
    }
}
