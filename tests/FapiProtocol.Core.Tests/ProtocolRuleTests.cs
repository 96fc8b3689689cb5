using System;
using System.Linq;
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;
using FapiProtocol.Core.Exceptions;
using FapiProtocol.Core.Internals.Functions;
using Version = System.Version;
using FapiProtocol.Core.Internals.Optimization;
using Xunit;

namespace FapiProtocol.Core.Tests
{
    public class ProtocolRuleTests
    {
        [Fact]
        public void FapiFraming_FillsFramesUpToTheFrameSize()
        {
            // Five 4-byte commands.
            var data = Enumerable.Range(0, 5).Select(i => new FapiRequestData(new FapiRequestIdentity(1, (byte)i, 0), 0)).ToList();
            var framing = new FapiFraming(data);

            // A frame size of zero is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => framing.GetNextFrame(0));
            // An 11-byte frame holds two 4-byte commands, because a third would need 12.
            var first = framing.GetNextFrame(11).ToList();
            Assert.Equal(data.Take(2), first);
            Assert.Equal(data[0].RequestStream.Concat(data[1].RequestStream), framing.CreateRequestBuffer(first));
            // Each command gets a 4-byte answer, so two commands give 8.
            Assert.Equal(8, framing.CreateAnswerBuffer(first).Length);
            Assert.Equal(data.Skip(2).Take(2), framing.GetNextFrame(11).ToList());
            Assert.Equal(data.Skip(4), framing.GetNextFrame(11).ToList());
            // Once all five commands are taken, further frames are empty.
            Assert.Empty(framing.GetNextFrame(11));
        }

        [Fact]
        public void DiscoverServices_EncodesTheRange_AndParsesContracts()
        {
            var request = ProtocolFunction.ServiceDiscovers(33, 40);
            // As the little-endian word 0x09094000, bits 19 to 26 hold 33, bits 11 to 18 hold 40
            // and the top five bits hold 1.
            Assert.Equal(new byte[] { 0x00, 0x40, 0x09, 0x09 }, request.ToBytes());
            // Entries 33 to 40 are eight services at four bytes each.
            Assert.Equal(32, request.ResponseLength);

            var services = ProtocolFunction.ServiceDiscovers(0, 1);
            // Each entry is id, major, minor and a zero code.
            var contracts = services.GetContractVersions(new byte[] { 1, 2, 0, 0, 7, 1, 3, 0 }).ToList();
            Assert.Equal(new[] { 1, 7 }, contracts.Select(c => c.Id));
            Assert.Equal(new Version(1, 3), contracts[1].Version);
            // One entry ending in a non-zero code drops the whole answer, including the good first
            // entry.
            Assert.Empty(services.GetContractVersions(new byte[] { 1, 2, 0, 0, 0, 0, 0, 2 }));
            // A four-byte answer for a two-entry range yields no contracts.
            Assert.Empty(services.GetContractVersions(new byte[] { 1, 2, 0, 0 }));
        }

        [Fact]
        public void Authenticate_TurnsErrorAnswersIntoExceptions()
        {
            // Only the error answers are checked, so the crypto parts can be null.
            var authenticate = ProtocolFunction.Authentication(null, null, null, null);

            Assert.Throws<FapiAuthenticationFailedException>(() => authenticate.GetSharedSessionKey(new byte[] { 11, 0, 0, 0 }));
            Assert.Throws<FapiAuthenticationInvalidException>(() => authenticate.GetSharedSessionKey(new byte[] { 12, 0, 0, 0 }));
            Assert.Throws<FapiCertificateExpiredException>(() => authenticate.GetSharedSessionKey(new byte[] { 13, 0, 0, 0 }));
            // A code without its own exception keeps the raw value.
            Assert.Equal(20, Assert.Throws<FapiUnknownAuthenticationErrorException>(() => authenticate.GetSharedSessionKey(new byte[] { 20, 0, 0, 0 })).ErrorCode);
            // A zero code followed by no key bytes is refused, and the short length of 4 is
            // reported.
            Assert.Equal(4, Assert.Throws<FapiAuthenticationResponseInvalidException>(() => authenticate.GetSharedSessionKey(new byte[4])).ActualAnswerLength);
        }
    }
}
