using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using FapiProtocol.Core.Exceptions;
using Xunit;

namespace FapiProtocol.Core.Tests
{
    public class SessionTests
    {
        private readonly FapiTestHost _host = new FapiTestHost();

        [Fact]
        public async Task TransactionCounter_IsTheDevicesCount_AlsoForAClientWithoutConnection()
        {
            var device = FapiTestHost.GattDevice();
            var client = _host.Gatt(device);
            await client.OpenConnectionAsync(default);
            await client.SendRequestAsync(FapiTestHost.Request((1, 1, 1, 5), (1, 2, 1, 6), (1, 3, 1, 7)), default);

            Assert.Equal(3, await client.GetTransactionCounterAsync(default));
            // The second client is never opened, yet it reports 3: the counter counts the three
            // entries written on the device, not anything held by the client.
            Assert.Equal(3, await _host.Gatt(device, 2).GetTransactionCounterAsync(default));
        }

        [Fact]
        public async Task ClientsOnOneLink_SeeEachOthersCounter_AndGetTheirOwnAnswers()
        {
            var device = FapiTestHost.GattDevice();
            var first = _host.Gatt(device, 1);
            var second = _host.Gatt(device, 2);
            var counters = new ConcurrentQueue<int>();
            // The handler runs on the second client, so a value here shows that the first client's
            // write reached it over the shared link.
            second.TransactionCounterChanged += (sender, args) => counters.Enqueue(args.TransactionCounter);
            Assert.True(await first.OpenConnectionAsync(default));
            Assert.True(await second.OpenConnectionAsync(default));

            var write = FapiTestHost.Request((1, 1, 1, 5), (1, 2, 1, 6));
            Assert.True(await first.SendRequestAsync(write, default));
            // The event arrives asynchronously after the send completes, so wait for it. The
            // expected 2 is one per entry in the write.
            await FapiTestHost.WaitUntil(() => counters.Contains(2));

            var read = FapiTestHost.Request((1, 2, 0, 0));
            Assert.True(await second.SendRequestAsync(read, default));
            // The read goes through the other client and returns 6 for entry 2, the value the
            // first client wrote. Each request still gets only its own answers.
            Assert.Equal(new byte[] { 1, 2, 6, 0 }, FapiTestHost.Answers(read).Single());
            Assert.Equal(new byte[] { 1, 1, 5, 0 }, FapiTestHost.Answers(write)[0]);
        }

        [Fact]
        public async Task ExpiredSession_IsReopenedWithOrWithoutNotification()
        {
            var device = FapiTestHost.GattDevice();
            var client = _host.Gatt(device);
            await client.OpenConnectionAsync(default);

            // With notification, the client reopens on its own before any request fails.
            device.ExpireSessions(true);
            await FapiTestHost.WaitUntil(() => device.SessionCount == 1 && client.ConnectionActive);
            Assert.True(await client.SendRequestAsync(FapiTestHost.Request((1, 1, 0, 0)), default));

            device.ExpireSessions(false);
            // Without notification, the first request after expiry surfaces the invalid session.
            // The reopen follows.
            await Assert.ThrowsAsync<ReceivedInvalidSessionResponseException>(() => client.SendRequestAsync(FapiTestHost.Request((1, 1, 0, 0)), default));
            await FapiTestHost.WaitUntil(() => device.SessionCount == 1 && client.ConnectionActive);
            Assert.True(await client.SendRequestAsync(FapiTestHost.Request((1, 1, 0, 0)), default));
        }

        [Fact]
        public async Task Disconnection_ClearsTheContracts()
        {
            var device = FapiTestHost.GattDevice();
            var client = _host.Gatt(device);
            await client.OpenConnectionAsync(default);

            device.Disconnect();

            // Checked at once with no wait, so the disconnect must clear state before Disconnect
            // returns.
            Assert.Null(client.DiscoveredFapiContracts);
            Assert.False(client.ConnectionActive);
        }
    }
}
