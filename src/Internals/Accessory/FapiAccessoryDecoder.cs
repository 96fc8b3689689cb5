using System;
using System.IO;
using FapiProtocol.Core.Exceptions;
using StbImageSharp;

namespace FapiProtocol.Core.Internals.Accessory
{
    internal class FapiAccessoryDecoder : CoderCommon, IFapiAccessoryDecoder
    {
        private const int CustomSchemeLengthInBytes = 4;

        public byte[] RetrieveMessage(Stream stream)
        {
            var pixels = ReadPixels(stream);
            var header = ReadBytes(pixels, 0, HeaderLengthInBytes, EncodingSchemeTable[EncodingScheme.EqualLsb]);
            if (header[0] > (byte)EncodingScheme.Custom)
            {
                throw new CodingException(ErrorCode.UnknownCodingScheme, $"Coding scheme {header[0]} is unknown");
            }

            var encodingScheme = (EncodingScheme)header[0];
            var messageLength = BitConverter.ToUInt32(header, 4);
            byte[] scheme;
            if (encodingScheme == EncodingScheme.Custom)
            {
                scheme = ReadBytes(pixels, HeaderLengthInBytes, CustomSchemeLengthInBytes, EncodingSchemeTable[EncodingScheme.EqualLsb]);
                ValidateScheme(scheme);
            }
            else
            {
                scheme = EncodingSchemeTable[encodingScheme];
            }

            // ValidateScheme has moved HeaderLengthInBytes past a custom scheme's pixels.
            var pixelsLeft = pixels.Length / BytesPerPixel - HeaderLengthInBytes;
            if (messageLength == 0 || messageLength > pixelsLeft)
            {
                throw new CodingException(ErrorCode.InvalidMessageLength, $"Message length {messageLength} is invalid");
            }

            return ReadBytes(pixels, HeaderLengthInBytes, (int)messageLength, scheme);
        }

        private static byte[] ReadPixels(Stream stream)
        {
            try
            {
                return ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha).Data;
            }
            catch (Exception)
            {
                throw new ImageException();
            }
        }

        // Each byte sits in one pixel: the scheme gives the low bits taken from A, R, G and B, the first the most significant.
        private static byte[] ReadBytes(byte[] pixels, int firstPixel, int count, byte[] scheme)
        {
            if ((firstPixel + count) * BytesPerPixel > pixels.Length)
            {
                throw new CodingException(ErrorCode.InputImageTooSmall, "Input image is too small");
            }

            var bytes = new byte[count];
            for (var i = 0; i < count; i++)
            {
                var offset = (firstPixel + i) * BytesPerPixel;
                var channels = new[] { pixels[offset + 3], pixels[offset], pixels[offset + 1], pixels[offset + 2] };
                var value = 0;
                for (var channel = 0; channel < channels.Length; channel++)
                {
                    value = (value << scheme[channel]) | ExtractBits(channels[channel], scheme[channel], 0);
                }

                bytes[i] = (byte)value;
            }

            return bytes;
        }
    }
}
