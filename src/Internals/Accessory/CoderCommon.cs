using System.Collections.Generic;
using System.Linq;

namespace FapiProtocol.Core.Internals.Accessory
{
    internal class CoderCommon
    {
        /// <summary>
        /// Each scheme gives bit counts for the four bytes of a pixel, and the counts sum to 8, so
        /// each pixel carries 8 bits.
        /// </summary>
        private static readonly byte[] Alpha = { 8, 0, 0, 0 };
        private static readonly byte[] AvoidGreen = { 3, 3, 0, 2 };
        private static readonly byte[] BiasedRed = { 2, 3, 1, 2 };
        private static readonly byte[] Uniform = { 2, 2, 2, 2 };

        protected static readonly Dictionary<EncodingScheme, byte[]> EncodingSchemeTable = new Dictionary<EncodingScheme, byte[]>
        {
            { EncodingScheme.EqualLsb, Uniform },
            { EncodingScheme.Alpha, Alpha },
            { EncodingScheme.BiasedR, BiasedRed },
            { EncodingScheme.AvoidG, AvoidGreen }
        };

        protected const int BytesPerPixel = 4;

        private const int EncodedNumberOfBitsOfACustomScheme = 8;
        private const int HeaderLengthInWords = 2;

        protected int HeaderLengthInBytes;

        protected CoderCommon()
        {
            // The header is two 4-byte words, so it starts at 8 bytes.
            HeaderLengthInBytes = 4 * HeaderLengthInWords;
        }

        public static string FormatScheme(byte[] scheme)
        {
            // Null and empty input both give "[]"; {2,3,1,2} gives "[2,3,1,2]".
            if (scheme == null) return "[]";
            var text = scheme.Aggregate("[", (current, field) => current + field + ",");
            return text.TrimEnd(',') + "]";
        }

        protected static byte ExtractBits(byte number, int length, int offset)
        {
            if (offset < 0 || offset > 8)
            {
                throw new CodingException(ErrorCode.UnknownCodingScheme, "Coding scheme is invalid");
            }

            // Example: number 182 (10110110) with length 3 and offset 2 shifts to 101101, which is
            // masked to 101, i.e. 5.
            var temp = number >> offset;
            return (byte)((1 << length) - 1 & temp);
        }

        protected void ValidateScheme(byte[] scheme)
        {
            // This is the same rule the built-in tables follow: four entries summing to 8.
            if (scheme == null || scheme.Length != 4 || scheme.Sum(x => x) != 8)
            {
                throw new CodingException(ErrorCode.InvalidCustomScheme, "The specified coding scheme " + FormatScheme(scheme) + " is invalid");
            }

            // Adds 4 bytes on each call, so validate once per coder or the header grows again.
            HeaderLengthInBytes += 4;
        }

        public enum EncodingScheme : byte
        {
            EqualLsb,
            Alpha,
            BiasedR,
            AvoidG,
            Custom,
        }
    }
}
