// Stand-in for a hearing device at the other end of a FAPI link, GATT or PIP framed: sessions and tokens, fragments
// both ways, the HMAC check, the protocol functions, the authentication and service commands on stored values.
// A PIP link's key is dropped when the last handler stops its updates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using FapiProtocol.Core.Contracts;

namespace FapiProtocol.SimulatedDevice
{
    public enum DeviceLink
    {
        Gatt,
        Pip
    }

    public class SimulatedFapiDevice : IFapiMessenger
    {
        private const int HeaderLength = 4;
        private const int HmacLength = 4;

        private readonly object _lock = new object();
        private readonly List<EventHandler<byte[]>> _handlers = new List<EventHandler<byte[]>>();
        private readonly Dictionary<byte, Session> _sessions = new Dictionary<byte, Session>();
        private readonly Session _linkSession = new Session();
        private readonly Dictionary<(byte, byte), byte> _values = new Dictionary<(byte, byte), byte>();
        private readonly DeviceLink _link;
        private readonly uint _protocolVersion;
        private readonly (byte Id, byte Major, byte Minor)[] _services;
        private byte _lastToken;
        private int _transactionCounter;

        public SimulatedFapiDevice(DeviceLink link, int maximumPackageLength, uint protocolVersion, params (byte Id, byte Major, byte Minor)[] services)
        {
            _link = link;
            MaximumPackageLength = maximumPackageLength;
            _protocolVersion = protocolVersion;
            _services = services;
        }

        public event EventHandler<bool> DeviceDisconnected;

        public bool IsConnected { get; private set; } = true;
        public int MaximumPackageLength { get; }
        public int SessionCount => _sessions.Count;

        public Task<bool> SendRequestAsync(byte[] request, int responseLength, CancellationToken cancellationToken)
        {
            List<byte[]> answers;
            lock (_lock)
            {
                if (!IsConnected || request.Length > MaximumPackageLength)
                {
                    return Task.FromResult(false);
                }

                answers = _link == DeviceLink.Gatt ? HandleGattPacket(request) : new List<byte[]> { HandlePayload(_linkSession, request) };
            }

            Notify(answers);
            return Task.FromResult(true);
        }

        public Task<bool> StartUpdatesAsync(EventHandler<byte[]> responseHandler, CancellationToken cancellationToken)
        {
            lock (_lock)
            {
                if (!_handlers.Contains(responseHandler))
                {
                    _handlers.Add(responseHandler);
                }
            }

            return Task.FromResult(true);
        }

        public Task<bool> StopUpdatesAsync(EventHandler<byte[]> responseHandler, CancellationToken cancellationToken)
        {
            lock (_lock)
            {
                _handlers.Remove(responseHandler);
                if (_handlers.Count == 0)
                {
                    // The PIP link's session ends with its last handler, as a GATT session ends on close.
                    _linkSession.Key = null;
                }
            }

            return Task.FromResult(true);
        }

        public void Disconnect()
        {
            IsConnected = false;
            DeviceDisconnected?.Invoke(this, false);
        }

        public void ExpireSessions(bool notify)
        {
            List<byte[]> answers;
            lock (_lock)
            {
                answers = _sessions.Keys.Select(token => new byte[] { 4, token, 0, 0 }).ToList();
                _sessions.Clear();
            }

            if (notify)
            {
                Notify(answers);
            }
        }

        public override string ToString() => $"Simulated {_link} device";

        private void Notify(List<byte[]> answers)
        {
            EventHandler<byte[]>[] handlers;
            lock (_lock)
            {
                handlers = _handlers.ToArray();
            }

            if (answers.Count == 0)
            {
                return;
            }

            Task.Run(() =>
            {
                foreach (var answer in answers)
                {
                    foreach (var handler in handlers)
                    {
                        handler(this, answer);
                    }
                }
            });
        }

        private List<byte[]> HandleGattPacket(byte[] packet)
        {
            var token = packet[1];
            var payload = packet.Skip(HeaderLength).ToArray();
            if (packet[0] == 0)
            {
                do
                {
                    token = ++_lastToken;
                } while (token == 0 || _sessions.ContainsKey(token));

                _sessions[token] = new Session();
                return new List<byte[]> { new byte[] { 0, token, 0, 0 }.Concat(payload).ToArray() };
            }

            if (!_sessions.TryGetValue(token, out var session))
            {
                return new List<byte[]> { new byte[] { 3, token, 0, 0 } };
            }

            switch (packet[0])
            {
                case 1:
                    _sessions.Remove(token);
                    return new List<byte[]> { new byte[] { 1, token, 0, 0 } };
                case 3:
                    session.Fragment = payload;
                    return new List<byte[]>();
            }

            var body = HandlePayload(session, session.Fragment.Concat(payload).ToArray());
            session.Fragment = Array.Empty<byte>();

            var answers = new List<byte[]>();
            var maximumBodyLength = MaximumPackageLength - HeaderLength;
            if (body.Length > maximumBodyLength)
            {
                answers.Add(ProgrammingAnswer(5, token, body.Take(maximumBodyLength)));
                body = body.Skip(maximumBodyLength).ToArray();
            }

            answers.Add(ProgrammingAnswer(2, token, body));
            return answers;
        }

        private byte[] ProgrammingAnswer(byte responseCode, byte token, IEnumerable<byte> body)
        {
            return new[] { responseCode, token, (byte)_transactionCounter, (byte)(_transactionCounter >> 8) }.Concat(body).ToArray();
        }

        private byte[] HandlePayload(Session session, byte[] payload)
        {
            var data = payload.Take(payload.Length - HmacLength).ToArray();
            var expectedHmac = session.Key == null ? new byte[HmacLength] : HMACSHA256.HashData(session.Key, data).TakeLast(HmacLength);
            if (!payload.TakeLast(HmacLength).SequenceEqual(expectedHmac))
            {
                return Enumerable.Range(0, data.Length / 4).SelectMany(_ => new byte[] { 0, 0, 0, 1 }).ToArray();
            }

            var answer = new List<byte>();
            for (var i = 0; i + 4 <= data.Length; i += 4)
            {
                var word = data.Skip(i).Take(4).ToArray();
                if (word[0] != 0)
                {
                    answer.AddRange(HandleServiceCommand(word));
                    continue;
                }

                switch (word[3] >> 3)
                {
                    case 0x00:
                        answer.AddRange(BitConverter.GetBytes(_protocolVersion));
                        break;
                    case 0x0D:
                        answer.AddRange(new byte[] { (byte)_services.Length, 0, 0, 0 });
                        break;
                    case 0x01:
                        var value = BitConverter.ToUInt32(word, 0);
                        for (var index = (value >> 19) & 0xFF; index <= ((value >> 11) & 0xFF); index++)
                        {
                            answer.AddRange(index < _services.Length
                                ? new byte[] { _services[index].Id, _services[index].Major, _services[index].Minor, 0 }
                                : new byte[] { 0, 0, 0, 2 });
                        }
                        break;
                    case 0x0C:
                        answer.AddRange(Authenticate(session, data.Skip(i + 4).ToArray()));
                        return answer.ToArray();
                    default:
                        answer.AddRange(new byte[] { 0, 0, 0, 5 });
                        break;
                }
            }

            return answer.ToArray();
        }

        private byte[] HandleServiceCommand(byte[] word)
        {
            if (_services.All(s => s.Id != word[0]))
            {
                return new byte[] { word[0], word[1], 0, 4 };
            }

            if (word[2] == 1)
            {
                _values[(word[0], word[1])] = word[3];
                _transactionCounter++;
            }

            _values.TryGetValue((word[0], word[1]), out var stored);
            return new byte[] { word[0], word[1], stored, 0 };
        }

        // The rest of the payload is certificate (the client's public key X||Y) || client ECDH public X||Y || signature r||s.
        private static byte[] Authenticate(Session session, byte[] rest)
        {
            var failed = new byte[] { 11, 0, 0, 0 };
            if (rest.Length < 192)
            {
                return failed;
            }

            using var certificate = ECDsa.Create(ToParameters(rest.Take(64).ToArray()));
            var clientPublic = rest.Skip(64).Take(64).ToArray();
            if (!certificate.VerifyData(clientPublic, rest.Skip(128).Take(64).ToArray(), HashAlgorithmName.SHA256))
            {
                return failed;
            }

            using var keyPair = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            using var client = ECDiffieHellman.Create(ToParameters(clientPublic));
            session.Key = keyPair.DeriveRawSecretAgreement(client.PublicKey);
            var q = keyPair.ExportParameters(false).Q;
            return new byte[4].Concat(q.X).Concat(q.Y).ToArray();
        }

        private static ECParameters ToParameters(byte[] publicKey)
        {
            return new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = publicKey.Take(32).ToArray(), Y = publicKey.Skip(32).ToArray() }
            };
        }

        private class Session
        {
            public byte[] Key { get; set; }
            public byte[] Fragment { get; set; } = Array.Empty<byte>();
        }
    }
}
