using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;
using FapiProtocol.Core.Contracts;
using FapiProtocol.Core.Exceptions;
using FapiProtocol.Core.Internals.Accessory;
using FapiProtocol.Core.Internals.Functions;
using FapiProtocol.Core.Internals.Optimization;
using FapiProtocol.Core.Internals.Request;
using FapiProtocol.Core.Models;
using RENBEVIA.Foundation.Logger;
using RENBEVIA.Foundation.TaskExtension;

namespace FapiProtocol.Core.Internals
{
    internal class GattFapiMultiClient : FapiCommunicationBase
    {
        #region fields

        private bool _isCheckingActiveState;
        private bool _sessionClosedRequested;
        private bool _sessionInitiated;
        private TaskCompletionSource<bool> _sessionStartTcs;
        private byte _sessionToken;
        private readonly SemaphoreSlim _fragmentSemaphoreSlim = new SemaphoreSlim(1, 1);
        private byte[] _fapiResponseFragment = Array.Empty<byte>();

        #endregion fields

        #region construction

        public GattFapiMultiClient(IFapiAccessoryArgsFactory fapiAccessoryArgsFactory,
            IFapiSettingViewerFactory fapiSettingViewerFactory, IFapiMessenger fapiMessenger,
            byte[] randomId)
            : base(fapiAccessoryArgsFactory, fapiMessenger, fapiSettingViewerFactory) => RandomId = randomId;

        #endregion construction

        #region properties

        /// <summary>
        ///     Should only be used for testing purposes. Set to 10000 as a default.
        /// </summary>
        protected internal override int SendTimeoutInMs { get; set; } = 10000;

        public int HeaderLength => 4;

        protected override int HmacLength => 4;

        protected override int MaxFapiPayloadFragmentation => 2;

        internal override int MaximumPackageLength => _fapiMessenger.MaximumPackageLength - HeaderLength;

        protected byte[] RandomId { get; }

        public int TransactionCounter { get; set; }

        #endregion properties

        #region events

        public override event EventHandler<TransactionCounterChangedArgs> TransactionCounterChanged;

        #endregion events

        #region methods

        public override async Task<bool> CloseConnectionAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!_fapiMessenger.IsConnected)
            {
                throw new FapiDeviceNotConnectedException();
            }

            try
            {
                _sessionClosedRequested = _sessionInitiated;

                Log.Message("Closing FAPI connection.", _fapiMessenger.ToString());

                var sessionClosed = await SendCloseSessionRequest(cancellationToken);
                await StopFapiResponses(cancellationToken);

                _sharedSessionKey = null;
                _protocolVersion = 0;
                _cachedDiscoveredFapiContracts =
                    DiscoveredFapiContracts = Enumerable.Empty<IFapiContract>();

                Log.Message(sessionClosed ? "Closed FAPI connection." : "Closing FAPI session failed.", _fapiMessenger.ToString());
                return sessionClosed;
            }
            catch (FapiException ex)
            {
                Log.Exception(ex, null, LogChannels.Default, _fapiMessenger.ToString());
                throw;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, LogChannels.Default, _fapiMessenger.ToString());
                return false;
            }
        }

        protected override async Task<bool> ChopAndSendFapiRequestsAsync(FapiRequest fapiRequest,
            CancellationToken cancellationToken)
        {
            var hasSucceeded = true;

            var requestData = fapiRequest
                .Data.Select(d => d.Value)
                .SelectMany(
                    d => d.Data.OfType<FapiRequestData>())
                .ToList();

            cancellationToken.ThrowIfCancellationRequested();

            var fapiFraming = new FapiFraming(requestData);

            hasSucceeded &= await SendFapiFrames(fapiFraming, cancellationToken);

            hasSucceeded &= await CloseSessionOnFailure(fapiRequest, hasSucceeded);

            return hasSucceeded;
        }

        public override async Task<int> GetTransactionCounterAsync(CancellationToken cancellationToken)
        {
            await WaitSessionStartSemaphore(cancellationToken, nameof(GetTransactionCounterAsync));

            try
            {
                Log.Message("Fetching transaction counter", _fapiMessenger.ToString());

                if (!await StartFapiResponses(cancellationToken))
                {
                    Log.Warning("Transaction Counter cannot be retrieved, starting FAPI responses failed.",
                        _fapiMessenger.ToString());
                    return -1;
                }

                if (await CheckIfSessionIsActive(cancellationToken))
                {
                    return TransactionCounter;
                }

                if (!await SendOpenRequestAsync(cancellationToken))
                {
                    Log.Warning("Transaction Counter cannot be retrieved, opening session failed.",
                        _fapiMessenger.ToString());
                    return -1;
                }

                if (!await DiscoverProtocolVersionAndServiceCount(cancellationToken))
                {
                    Log.Warning(
                        "Transaction Counter cannot be retrieved, " +
                        "discovering protocol version and service count failed.", _fapiMessenger.ToString());
                    return -1;
                }

                if (!await DiscoverContracts(cancellationToken))
                {
                    Log.Warning("Transaction Counter cannot be retrieved, discovering contracts failed.",
                        _fapiMessenger.ToString());
                    return -1;
                }

                Log.Message($"Returning transaction counter {TransactionCounter}", _fapiMessenger.ToString());

                return TransactionCounter;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, LogChannels.Default, _fapiMessenger.ToString());
                return -1;
            }
            finally
            {
                ReleaseSessionStartSemaphore(nameof(GetTransactionCounterAsync));
            }
        }

        public override async Task<bool> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            InitFapiServiceParameters();

            if (ConnectionActive)
            {
                Log.Message("FAPI Session was already active when calling OpenConnectionAsync",
                    _fapiMessenger.ToString());
                return true;
            }

            await WaitSessionStartSemaphore(cancellationToken, nameof(OpenConnectionAsync));

            try
            {
                if (!await StartFapiResponses(cancellationToken))
                {
                    return false;
                }

                if (await CheckIfSessionIsActive(cancellationToken))
                {
                    return true;
                }

                Log.Message("Opening FAPI Connection.", _fapiMessenger.ToString());

                if (!await SendOpenRequestAsync(cancellationToken))
                {
                    Log.Message("Sending opening request failed.", _fapiMessenger.ToString());
                    return false;
                }

                if (!await DiscoverProtocolVersionAndServiceCount(cancellationToken))
                {
                    Log.Message("Discovering protocol version and service count failed.",
                        _fapiMessenger.ToString());
                    return false;
                }

                if (!await DiscoverContracts(cancellationToken))
                {
                    Log.Message("Discovering contracts failed.", _fapiMessenger.ToString());
                    return false;
                }

                if (!await AuthenticateAsync(cancellationToken))
                {
                    Log.Message("Authentication failed.", _fapiMessenger.ToString());
                    return false;
                }

                Log.Message("Opened FAPI Connection.", _fapiMessenger.ToString());
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, LogChannels.Default, _fapiMessenger.ToString());
                return false;
            }
            finally
            {
                ReleaseSessionStartSemaphore(nameof(OpenConnectionAsync));
            }
        }

        public override async Task<bool> OpenSessionAsync(CancellationToken cancellationToken)
        {
            if (ConnectionActive)
            {
                Log.Message("FAPI Session was already active when calling OpenSessionAsync",
                    _fapiMessenger.ToString());
                return true;
            }

            await WaitSessionStartSemaphore(cancellationToken, nameof(OpenSessionAsync));

            try
            {
                if (!await StartFapiResponses(cancellationToken))
                {
                    return false;
                }

                if (await CheckIfSessionIsActive(cancellationToken))
                {
                    return true;
                }

                Log.Message("Opening FAPI Session.", _fapiMessenger.ToString());

                if (await SendOpenRequestAsync(cancellationToken))
                {
                    return true;
                }

                Log.Message("Sending opening session failed.", _fapiMessenger.ToString());
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, LogChannels.Default, _fapiMessenger.ToString());
                return false;
            }
            finally
            {
                ReleaseSessionStartSemaphore(nameof(OpenSessionAsync));
            }
        }

        public override async Task<byte[]> SendRequestAsync(byte[] data, int responseLength,
            CancellationToken cancellationToken)
        {
            if (!_sessionInitiated)
            {
                throw new FapiNotActiveException();
            }

            await WaitFapiSemaphore(cancellationToken, nameof(SendRequestAsync));

            try
            {
                // append hmac to payload
                data = AppendHmacToFapiPayload(data, CalculateHmac(data));

                if (data.Length <= MaximumPackageLength)
                {
                    return await SendFapiRequestAsync(GetProgrammingRequest(data, _sessionToken),
                        responseLength, cancellationToken);
                }

                var requestFragment = GetProgrammingRequestFragment(ref data, _sessionToken);
                if (!await SendFapiRequestFragmentAsync(requestFragment, cancellationToken))
                {
                    Log.Message("SendFapiRequestFragmentAsync failed.", _fapiMessenger.ToString());
                    return null;
                }

                return await SendFapiRequestAsync(GetProgrammingRequest(data, _sessionToken),
                    responseLength, cancellationToken);
            }
            finally
            {
                ReleaseFapiSemaphore(nameof(SendRequestAsync));
            }
        }

        protected override bool GetConnectionActiveState()
        {
            if (!base.GetConnectionActiveState())
            {
                return false;
            }

            if (!_sessionInitiated)
            {
                Log.Warning("FAPI Session is not considered as active anymore, as session is not initiated.",
                    "");
                return false;
            }

            return true;
        }

        protected override void OnDeviceDisconnected(object sender, bool e)
        {
            base.OnDeviceDisconnected(sender, e);
            _sessionStartTcs?.TrySetResult(false);
        }

        protected override void OnFapiResponseReceived(object sender, byte[] fapiResponseData)
        {
            if (fapiResponseData != null && fapiResponseData.Length > 0)
            {
                EvaluateResponse(fapiResponseData);
            }
        }

        #region private functions

        private async Task<bool> CheckIfSessionIsActive(CancellationToken cancellationToken)
        {
            if (!_sessionInitiated)
            {
                Log.Message("Session is not active as session is not initiated.", _fapiMessenger.ToString());
                return false;
            }

            if (!IsAuthenticated())
            {
                Log.Message("Session is not active as session is not authenticated.", _fapiMessenger.ToString());
                return false;
            }

            if (!await IsSessionStillActiveAsync(cancellationToken))
            {
                Log.Message("FAPI session was not active. Restoring...", _fapiMessenger.ToString());
                _cachedDiscoveredFapiContracts = Enumerable.Empty<FapiContract>();
                _sharedSessionKey = null;
                return false;
            }

            Log.Message("FAPI session was still active. No need to explicitly restore.", _fapiMessenger.ToString());
            DiscoveredFapiContracts = _cachedDiscoveredFapiContracts;
            return true;
        }

        private bool CheckReceivedRandomNumber(uint receivedRandomNumber)
        {
            var sendRandomNumber = BitConverter.ToUInt32(RandomId, 0);
            if (receivedRandomNumber == sendRandomNumber)
            {
                return true;
            }

            Log.Warning(
                $"Unknown random number: {receivedRandomNumber}; " +
                $"expected: {sendRandomNumber}.", _fapiMessenger.ToString());
            return false;
        }

        private bool CheckReceivedToken(byte receivedToken)
        {
            return receivedToken == _sessionToken && _sessionInitiated;
        }

        private bool HasMinimumLength(byte[] response, int minimumLength)
        {
            if (response.Length >= minimumLength)
            {
                return true;
            }

            Log.Warning($"Response has invalid length: {response.Length}", _fapiMessenger.ToString());
            return false;
        }

        private void EvaluateInvalidSessionResponse(byte[] response)
        {
            if (!HasMinimumLength(response, 2))
            {
                return;
            }

            Log.Warning($"Token {response[1]} is invalid", _fapiMessenger.ToString());

            if (CheckReceivedToken(response[1]) == false)
            {
                return;
            }

            _sessionInitiated = false;
            _sharedSessionKey = null;
            _sessionToken = 0;
            _responseTcs.TrySetException(new ReceivedInvalidSessionResponseException());

            if (_isCheckingActiveState)
            {
                return;
            }

            Task.Run(() => OpenConnectionAsync(default(CancellationToken)));
        }

        private void EvaluateProgrammingResponse(byte[] response)
        {
            if (!HasMinimumLength(response, HeaderLength))
            {
                return;
            }

            // Retrieve Transaction Counter from Response Header
            // Assembling of header: TransactionCounter := highByte + lowByte!
            var transactionCounter = (response[3] << 8) + response[2];

            // Compare to existing transaction counter, since this response may be triggered through other responses
            if (TransactionCounter != transactionCounter)
            {
                Log.Message($"Transaction counter changed from {TransactionCounter} to {transactionCounter}", _fapiMessenger.ToString());
                TransactionCounter = transactionCounter;
                TransactionCounterChanged?.InvokeAsFireAndForget(this, new TransactionCounterChangedArgs(TransactionCounter));
            }

            if (!CheckReceivedToken(response[1]))
            {
                Log.Warning(
                    $"FAPI response was for client with token {response[1]}.", _fapiMessenger.ToString());
                return;
            }

            _fragmentSemaphoreSlim.Wait();
            try
            {
                var body = new byte[response.Length - HeaderLength];
                Array.Copy(response, HeaderLength, body, 0, body.Length);

                var packageResult = new byte[_fapiResponseFragment.Length + body.Length];
                Array.Copy(_fapiResponseFragment, 0, packageResult, 0, _fapiResponseFragment.Length);
                Array.Copy(body, 0, packageResult, _fapiResponseFragment.Length, body.Length);
                _fapiResponseFragment = new byte[] { };

                _responseTcs.TrySetResult(packageResult);
            }
            finally
            {
                _fragmentSemaphoreSlim.Release();
            }
        }

        private void EvaluateProgrammingResponseFragment(byte[] response)
        {
            if (!HasMinimumLength(response, HeaderLength))
            {
                return;
            }
            if (!CheckReceivedToken(response[1]))
            {
                return;
            }

            _fragmentSemaphoreSlim.Wait();
            try
            {
                var body = new byte[response.Length - HeaderLength];
                Array.Copy(response, HeaderLength, body, 0, body.Length);
                _fapiResponseFragment = body;
            }
            finally
            {
                _fragmentSemaphoreSlim.Release();
            }
        }

        private void EvaluateResponse(byte[] response)
        {
            switch ((ResponseCode)response[0])
            {
                case ResponseCode.SessionStarted:
                    EvaluateSessionStartedResponse(response);
                    break;

                case ResponseCode.SessionClosed:
                    EvaluateSessionClosedResponse(response);
                    break;

                case ResponseCode.ProgrammingResponse:
                    EvaluateProgrammingResponse(response);
                    break;

                case ResponseCode.ErrorInvalidToken:
                    EvaluateInvalidSessionResponse(response);
                    break;

                case ResponseCode.SessionExpired:
                    EvaluateSessionExpiredResponse(response);
                    break;

                case ResponseCode.ProgrammingResponseFrag:
                    EvaluateProgrammingResponseFragment(response);
                    break;

                default:
                    Log.Warning($"Received unknown ResponseCode: {response[0]}",
                        _fapiMessenger.ToString());
                    break;
            }
        }

        private void EvaluateSessionClosedResponse(byte[] response)
        {
            if (!HasMinimumLength(response, 2))
            {
                return;
            }
            if (!CheckReceivedToken(response[1]))
            {
                return;
            }

            _sessionInitiated = false;
            _sharedSessionKey = null;
            _sessionToken = 0;

            if (_sessionClosedRequested)
            {
                _sessionClosedRequested = false;
                Log.Message("Session was closed successfully. ", _fapiMessenger.ToString());
                _responseTcs.TrySetResult(new byte[] { });
                return;
            }

            if (_isCheckingActiveState)
            {
                return;
            }

            Log.Warning("Session closed from external source without our intention. Reopening!",
                _fapiMessenger.ToString());

            Task.Run(() => OpenConnectionAsync(default(CancellationToken)));
        }

        private void EvaluateSessionExpiredResponse(byte[] response)
        {
            if (!HasMinimumLength(response, 2))
            {
                return;
            }
            if (CheckReceivedToken(response[1]) == false)
            {
                return;
            }

            _sessionInitiated = false;
            _sharedSessionKey = null;
            _sessionToken = 0;

            Log.Warning("Session Expired. ", _fapiMessenger.ToString());

            if (_isCheckingActiveState)
            {
                return;
            }

            Task.Run(() => OpenConnectionAsync(default(CancellationToken)));
        }

        private void EvaluateSessionStartedResponse(byte[] response)
        {
            if (response.Length != 8)
            {
                Log.Error($"Response has invalid length: {response.Length}", _fapiMessenger.ToString());
                return;
            }

            if (!CheckReceivedRandomNumber(BitConverter.ToUInt32(response, 4)))
            {
                Log.Error("Check for random number was not successful. ", _fapiMessenger.ToString());
                return;
            }

            _sessionToken = response[1];
            Log.Message($"Token is set to {_sessionToken:X} ", _fapiMessenger.ToString());

            // set the required information for further processing
            _sessionInitiated = true;
            Log.Message("Session started successfully. ", _fapiMessenger.ToString());

            _sessionStartTcs.TrySetResult(true);
            _responseTcs.TrySetResult(new byte[] { });
        }

        private static byte[] GetCloseSessionRequest(byte token)
        {
            return RequestHeaders.CloseSession(token).ToBytes();
        }

        private byte[] GetInitializeSessionRequest()
        {
            return RequestHeaders.StartSession(RandomId).ToBytes();
        }

        private static byte[] GetProgrammingRequest(byte[] payload, byte token)
        {
            return RequestHeaders.ProgrammingRequest(token, payload).ToBytes();
        }

        private byte[] GetProgrammingRequestFragment(ref byte[] payload, byte token)
        {
            var requestPayload = new byte[MaximumPackageLength];
            Array.Copy(payload, 0, requestPayload, 0, requestPayload.Length);

            var rest = new byte[payload.Length - requestPayload.Length];
            Array.Copy(payload, requestPayload.Length, rest, 0, rest.Length);
            payload = rest;

            return RequestHeaders.ProgrammingRequestFragment(token, requestPayload).ToBytes();
        }

        private async Task<bool> IsSessionStillActiveAsync(CancellationToken cancellationToken)
        {
            try
            {
                _isCheckingActiveState = true;
                var version = ProtocolFunction.ProtocolVersion();
                var resp = await SendRequestAsync(version.ToBytes(), version.ResponseLength, cancellationToken);
                return resp != null && resp.Any();
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _isCheckingActiveState = false;
            }
        }

        private async Task<bool> SendCloseSessionRequest(CancellationToken cancellationToken)
        {
            try
            {
                if (_sessionInitiated == false)
                {
                    Log.Message("Do not have to close session as it is not initiated.", _fapiMessenger.ToString());
                    return true;
                }

                var req = GetCloseSessionRequest(_sessionToken);
                var success = await SendFapiRequestAsync(req, 8, cancellationToken) != null;

                Log.Message(success ? "Session Close request was successful." : "Session Close request failed.",
                    _fapiMessenger.ToString());
                return success;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, LogChannels.Default, "");
                return false;
            }
        }

        private Task<bool> SendFapiRequestFragmentAsync(byte[] data, CancellationToken cancellationToken)
        {
            return _fapiMessenger.SendRequestAsync(data, 0, cancellationToken);
        }

        private async Task<bool> SendOpenRequestAsync(CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (_sessionInitiated)
                {
                    Log.Message("Do not have to open session as it is already initiated.",
                        _fapiMessenger.ToString());
                    return true;
                }

                _sessionStartTcs = new TaskCompletionSource<bool>();

                var success = await SendFapiRequestAsync(GetInitializeSessionRequest(), 8, cancellationToken) !=
                              null;

                Log.Message(success ? "Session Open request was successful." : "Session Open request failed.",
                    _fapiMessenger.ToString());

                return success && await _sessionStartTcs.Task.WaitAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, null, LogChannels.Default, "");
                return false;
            }
        }

        #endregion private functions

        #endregion methods
    }
}
