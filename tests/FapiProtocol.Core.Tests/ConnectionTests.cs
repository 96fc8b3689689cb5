using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider;
using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider.Contracts;
using FapiProtocol.Core.Exceptions;
using FapiProtocol.Core.Internals.Functions;
using Version = System.Version;
using FapiProtocol.Core.Models;
using Xunit;

namespace FapiProtocol.Core.Tests
{
    public class ConnectionTests
    {
        private readonly FapiTestHost _host = new FapiTestHost();

        [Fact]
        public async Task GattSession_GetsATokenAndAnswersByteRequests_AndAuthenticatesOnceForConcurrentCalls()
        {
            var diffieHellman = new CountingDiffieHellmanCalculation();
            var client = new FapiTestHost(diffieHellmanCalculation: diffieHellman).Gatt(FapiTestHost.GattDevice());
            // Before a session is open, a request is refused rather than sent.
            await Assert.ThrowsAsync<FapiNotActiveException>(() => client.SendRequestAsync(FapiTestHost.Request((1, 1, 0, 0)), default));

            Assert.True(await client.OpenSessionAsync(default));
            var answer = await client.SendRequestAsync(ProtocolFunction.ProtocolVersion().ToBytes(), 4, default);

            // GattDevice reports protocol version 3 as a four-byte uint.
            Assert.Equal(BitConverter.GetBytes(3u), answer);
            // Two authentications started together must share one key exchange, so only one key
            // pair is generated.
            Assert.Equal(new[] { true, true }, await Task.WhenAll(client.AuthenticateAsync(default), client.AuthenticateAsync(default)));
            Assert.Equal(1, diffieHellman.KeyPairCount);
        }

        [Fact]
        public async Task GattConnection_DiscoversContractsAndAuthenticates()
        {
            var client = _host.Gatt(FapiTestHost.GattDevice());

            Assert.True(await client.OpenConnectionAsync(default));

            Assert.True(client.ConnectionActive);
            AssertDeviceContracts(client.DiscoveredFapiContracts.Select(c => (c.Id, c.Version)).ToArray());
            // After discovery, the static FapiRepository gives the same versions the device
            // reported.
            AssertDeviceContracts(FapiTestHost.Services.Select(s => ((int)s.Id, FapiRepository.GetContractVersion(s.Id))).ToArray());
            Assert.Contains(new FapiServiceDto("Fitting", 1, new Version(2, 0)), FapiRepository.AvailableFapiServices.ToHashSet());
        }

        [Fact]
        public async Task PipConnection_DiscoversContractsAndAuthenticatesWithoutSession_AndOpensAgainAfterClosing()
        {
            var client = _host.Pip(FapiTestHost.PipDevice());
            // Not yet listening, the client hears no answer: the caller's cancellation ends the wait.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.SendRequestAsync(ProtocolFunction.ProtocolVersion().ToBytes(), 4, new CancellationTokenSource(100).Token));

            Assert.True(await client.OpenConnectionAsync(default));

            Assert.True(client.ConnectionActive);
            AssertDeviceContracts(client.DiscoveredFapiContracts.Select(c => (c.Id, c.Version)).ToArray());
            await Assert.ThrowsAsync<NotSupportedException>(() => client.GetTransactionCounterAsync(default));

            Assert.True(await client.CloseConnectionAsync(default));
            Assert.True(await client.OpenConnectionAsync(default));
            // Writes 9 to value 4 of service 1, then reads it back. Both answers carry the stored
            // 9, after closing and reopening.
            var request = FapiTestHost.Request((1, 4, 1, 9), (1, 4, 0, 0));
            Assert.True(await client.SendRequestAsync(request, default));
            Assert.Equal(new[] { new byte[] { 1, 4, 9, 0 }, new byte[] { 1, 4, 9, 0 } }, FapiTestHost.Answers(request));
        }

        [Fact]
        public async Task SendRequest_FillsEveryAnswerAcrossPackets_AndClosesOnAnErrorCode()
        {
            var device = FapiTestHost.GattDevice();
            var client = _host.Gatt(device);
            await client.OpenConnectionAsync(default);
            // 70 commands are 280 bytes, more than one 128-byte GATT packet, so the request and
            // its answers span several packets.
            var request = FapiTestHost.Request(Enumerable.Range(0, 70).Select(i => ((byte)1, (byte)i, (byte)1, (byte)(i + 1))).ToArray());

            Assert.True(await client.SendRequestAsync(request, default));
            Assert.Equal(Enumerable.Range(0, 70).Select(i => new byte[] { 1, (byte)i, (byte)(i + 1), 0 }), FapiTestHost.Answers(request));

            // Service 9 is not among the device's services, so its answer carries error code 4.
            var unknownService = FapiTestHost.Request((1, 1, 0, 0), (9, 1, 0, 0));
            Assert.False(await client.SendRequestAsync(unknownService, default));
            Assert.Equal(4, unknownService.GetErrorCode());
            // The error code ends the connection and also the device's session.
            Assert.False(client.ConnectionActive);
            Assert.Equal(0, device.SessionCount);
        }

        [Fact]
        public async Task CloseConnection_EndsTheSession_ReportsARefusedClose_AndNeedsAConnectedDevice()
        {
            var device = FapiTestHost.GattDevice();
            var client = _host.Gatt(device);
            await client.OpenConnectionAsync(default);

            Assert.True(await client.CloseConnectionAsync(default));
            Assert.False(client.ConnectionActive);
            Assert.Equal(0, device.SessionCount);

            Assert.True(await client.OpenConnectionAsync(default));
            // The device drops the session without telling the client, so the later close is
            // refused and reported as false.
            device.ExpireSessions(false);
            Assert.False(await client.CloseConnectionAsync(default));

            device.Disconnect();
            await Assert.ThrowsAsync<FapiDeviceNotConnectedException>(() => client.CloseConnectionAsync(default));
        }

        /// <summary>
        /// Wraps the real calculation and counts key pairs, to show how many key exchanges ran.
        /// </summary>
        private class CountingDiffieHellmanCalculation : IDiffieHellmanCalculation
        {
            private readonly DiffieHellmanCalculation _calculation = new DiffieHellmanCalculation();

            public int KeyPairCount { get; private set; }

            public void GenerateKeyPair()
            {
                KeyPairCount++;
                _calculation.GenerateKeyPair();
            }

            public byte[] GetAnalyzingString() => _calculation.GetAnalyzingString();

            public byte[] CalculateSharedKey(byte[] publicKey) => _calculation.CalculateSharedKey(publicKey);
        }

        private static void AssertDeviceContracts((int Id, Version Version)[] contracts)
        {
            // These are the Services of FapiTestHost as (id, major.minor).
            Assert.Equal(new[] { (1, new Version(2, 0)), (7, new Version(1, 3)) }, contracts);
        }
    }
}
