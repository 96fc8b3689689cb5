/*
 * Supplies a request generator built on a new FapiRequestBuilder on each Create call.
 */
using FapiAccessLayer;
using FapiAccessLayer.Abstractions;
using FapiProtocol.Core.Contracts;

namespace FapiProtocol.Core.Internals
{
    internal class FapiRequestGeneratorFactory : IFapiRequestGeneratorFactory
    {
        public IFapiRequestGenerator Create() => FapiRequestGenerator.Create(new FapiRequestBuilder());
    }
}
