using System;
using System.IO;
using System.Linq;
using FapiProtocol.Core.Exceptions;
using FapiProtocol.Core.Internals.Accessory;
using StbImageWriteSharp;
using Xunit;

namespace FapiProtocol.Core.Tests
{
    public class AccessoryDecoderTests
    {
        /// <summary>
        /// Two bits in each of the four channels make the eight bits of one hidden byte. Every bit
        /// pattern here sums to 8.
        /// </summary>
        private static readonly byte[] Uniform = { 2, 2, 2, 2 };
        private static readonly byte[] Message = { 0x00, 0xFF, 0xA5, 0x3C, 0x81, 0x7E };

        [Theory]
        [InlineData(0, new byte[] { 2, 2, 2, 2 })]
        [InlineData(1, new byte[] { 8, 0, 0, 0 })]
        [InlineData(2, new byte[] { 2, 3, 1, 2 })]
        [InlineData(3, new byte[] { 3, 3, 0, 2 })]
        public void RetrieveMessage_ReadsEachEncodingScheme(byte scheme, byte[] bits)
        {
            // The 8-byte header and the 6-byte message fill 14 of the 16 pixels.
            var image = Image(16, Header(scheme, Message.Length), (Message, bits));

            Assert.Equal(Message, new FapiAccessoryDecoder().RetrieveMessage(image));
        }

        [Fact]
        public void RetrieveMessage_ReadsACustomSchemeAfterTheHeader()
        {
            var custom = new byte[] { 1, 4, 1, 2 };
            // The header, the 4-byte custom pattern and the message need 8 + 4 + 6 = 18 pixels.
            // Only the message uses the custom bits.
            var image = Image(18, Header(4, Message.Length), (custom, Uniform), (Message, custom));

            Assert.Equal(Message, new FapiAccessoryDecoder().RetrieveMessage(image));
        }

        [Fact]
        public void RetrieveMessage_RefusesWhatItCannotDecode()
        {
            // Three bytes are no image at all, so this fails before any coding rule is checked.
            Assert.Throws<ImageException>(() => new FapiAccessoryDecoder().RetrieveMessage(new MemoryStream(new byte[] { 1, 2, 3 })));
            AssertCodingError(ErrorCode.UnknownCodingScheme, Image(16, Header(5, 2)));
            // Seven pixels cannot hold the eight header bytes.
            AssertCodingError(ErrorCode.InputImageTooSmall, Image(7));
            AssertCodingError(ErrorCode.InvalidMessageLength, Image(16, Header(0, 0)));
            // Nine bytes after the 8-byte header would need 17 pixels, one more than the 16 given.
            AssertCodingError(ErrorCode.InvalidMessageLength, Image(16, Header(0, 9)));
            // These bits sum to 9 rather than 8.
            AssertCodingError(ErrorCode.InvalidCustomScheme, Image(16, Header(4, 2), (new byte[] { 2, 2, 2, 3 }, Uniform)));
            // 255 + 255 + 255 + 11 wraps to 8 in a byte, yet the pattern must still be refused.
            AssertCodingError(ErrorCode.InvalidCustomScheme, Image(16, Header(4, 2), (new byte[] { 255, 255, 255, 11 }, Uniform)));
        }

        private static void AssertCodingError(ErrorCode errorCode, Stream image)
        {
            Assert.Equal(errorCode, Assert.Throws<CodingException>(() => new FapiAccessoryDecoder().RetrieveMessage(image)).ErrorCode);
        }

        private static (byte[], byte[]) Header(byte scheme, int length)
        {
            // The header is the scheme byte, three zero bytes, then the length as a uint in the
            // machine's byte order. It is always hidden with two bits a channel.
            return (new byte[] { scheme, 0, 0, 0 }.Concat(BitConverter.GetBytes((uint)length)).ToArray(), Uniform);
        }

        // An image of the given number of pixels in one row, hiding each part's bytes one a pixel from the top left.
        private static Stream Image(int pixelCount, params (byte[] Bytes, byte[] Bits)[] parts)
        {
            // A fixed seed keeps the unused pixel bits the same on every run.
            var random = new Random(7);
            var pixels = new byte[pixelCount * 4];
            random.NextBytes(pixels);
            var pixel = 0;
            foreach (var (bytes, bits) in parts)
            {
                foreach (var value in bytes)
                {
                    var shift = 8;
                    // The first entry of a bit pattern goes to alpha (index 3 in RGBA), then red,
                    // green and blue. The most significant bits come first: 0xA5 with { 2, 3, 1, 2
                    // } puts 10 in alpha, 100 in red, 1 in green and 01 in blue.
                    var channels = new[] { 3, 0, 1, 2 };
                    for (var channel = 0; channel < 4; channel++)
                    {
                        shift -= bits[channel];
                        var mask = (1 << bits[channel]) - 1;
                        var offset = pixel * 4 + channels[channel];
                        // Only the low bits of the channel are replaced, and the random upper bits
                        // stay.
                        pixels[offset] = (byte)((pixels[offset] & ~mask) | ((value >> shift) & mask));
                    }

                    pixel++;
                }
            }

            var stream = new MemoryStream();
            // PNG is lossless, so the hidden low bits survive the round trip.
            new ImageWriter().WritePng(pixels, pixelCount, 1, ColorComponents.RedGreenBlueAlpha, stream);
            stream.Position = 0;
            return stream;
        }
    }
}
