using FapiAccessLayer.Abstractions;

namespace FapiProtocol.Core.Contracts
{
    public interface IFapiRequestGeneratorFactory
    {
        /// <summary>
        /// Returns an IFapiRequestGenerator on each call.
        /// </summary>
        IFapiRequestGenerator Create();
    }
}
