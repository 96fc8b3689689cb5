using System.IO;
using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider.Contracts;

namespace FapiProtocol.Core.Internals.Analyzer
{
    internal class CertificateProvider : ICertificateProvider
    {
        private readonly Stream _stream;

        public CertificateProvider(Stream stream)
        {
            _stream = stream;
        }

        public byte[] GetCertificate()
        {
            // Reads from the current position, then rewinds so later calls get the full content.
            // This needs a seekable stream.
            using var memoryStream = new MemoryStream();
            _stream.CopyTo(memoryStream);
            _stream.Position = 0;
            return memoryStream.ToArray();
        }
    }
}
