using System.IO;
using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider.Contracts;
using FapiProtocol.Core.Exceptions;
using FapiProtocol.Core.Internals.Analyzer;

namespace FapiProtocol.Core.Internals.Accessory
{
    internal class FapiAccessoryProvider : IFapiAccessoryProvider
    {
        private const string CertificateResourceName = "FapiCertificate.bin";
        private const string AccessoryResourceName = "FapiAccessory.png";

        public ICertificateProvider ResolveCertificateProvider()
        {
            return new CertificateProvider(GetResourceStream(CertificateResourceName));
        }

        public ICommHiAnalyzerProvider ResolveCommHiAnalyzerProvider()
        {
            return new CommHiAnalyzerProvider(GetResourceStream(AccessoryResourceName));
        }

        private static Stream GetResourceStream(string resourceName)
        {
            return typeof(FapiAccessoryProvider).Assembly.GetManifestResourceStream(resourceName) ?? throw new ImageException();
        }
    }
}
