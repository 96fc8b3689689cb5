using System.IO;

namespace FapiProtocol.Core.Internals.Accessory
{
    internal interface IFapiAccessoryDecoder
    {
        /// <summary>
        /// Reads the message bytes out of the given stream.
        /// </summary>
        byte[] RetrieveMessage(Stream stream);
    }
}
