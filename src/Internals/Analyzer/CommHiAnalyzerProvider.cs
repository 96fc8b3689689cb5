using System.IO;
using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider.Contracts;
using FapiProtocol.Core.Internals.Accessory;

namespace FapiProtocol.Core.Internals.Analyzer
{
    internal class CommHiAnalyzerProvider : ICommHiAnalyzerProvider
    {
        private readonly Stream _stream;

        public CommHiAnalyzerProvider(Stream stream)
        {
            _stream = stream;
        }

        public byte[] GetCommHiAnalyzer()
        {
            var commHiAnalyzer = new FapiAccessoryDecoder().RetrieveMessage(_stream);
            _stream.Position = 0;
            return commHiAnalyzer;
        }
    }
}
