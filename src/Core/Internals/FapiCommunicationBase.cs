using FapiProtocol.Core.Contracts;
using FapiProtocol.Core.Exceptions;
using FapiProtocol.Core.Internals.Accessory;
using FapiProtocol.Core.Internals.Functions;
using FapiProtocol.Core.Internals.Optimization;
using FapiProtocol.Core.Models;
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using RENBEVIA.Foundation.Logger;

namespace FapiProtocol.Core.Internals
{
    /// <summary>
    /// Holds the shared session key, the discovered contracts and the single pending response for
    /// one messenger.
    /// </summary>
    internal abstract class FapiCommunicationBase : IFapiCommunication
    {
        /// <summary>
        /// Both static semaphores are shared by every instance, so sends and authentications are
        /// serialized across all connections.
        /// </summary>
        private static readonly SemaphoreSlim SendSemaphoreSlim = new SemaphoreSlim(1, 1);
        private static readonly SemaphoreSlim AuthenticationSemaphoreSlim = new SemaphoreSlim(1, 1);
        private readonly IFapiAccessoryArgsFactory _fapiAccessoryArgsFactory;
        /// <summary>
        /// Unlike the two above, this semaphore and the session-start one are per instance.
        /// </summary>
        private readonly SemaphoreSlim _fapiSemaphoreSlim = new SemaphoreSlim(1, 1);
        protected readonly IFapiMessenger _fapiMessenger;
        private readonly IFapiSettingViewerFactory _fapiSettingViewerFactory;
        private readonly SemaphoreSlim _sessionStartSemaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// This cache outlives a disconnect, which clears only DiscoveredFapiContracts, so a
        /// reconnect skips discovery.
        /// </summary>
        protected IEnumerable<IFapiContract> _cachedDiscoveredFapiContracts;
        protected uint _protocolVersion;
        protected TaskCompletionSource<byte[]> _responseTcs;
        private byte _serviceCount;
        protected byte[] _sharedSessionKey;

        protected FapiCommunicationBase(IFapiAccessoryArgsFactory fapiAccessoryArgsFactory, IFapiMessenger fapiMessenger, IFapiSettingViewerFactory fapiSettingViewerFactory)
        {
            _fapiAccessoryArgsFactory = fapiAccessoryArgsFactory;
            _fapiMessenger = fapiMessenger;
            _fapiSettingViewerFactory = fapiSettingViewerFactory;
            _fapiMessenger.DeviceDisconnected += OnDeviceDisconnected;
        }

        public abstract event EventHandler<TransactionCounterChangedArgs> TransactionCounterChanged;

        protected abstract int MaxFapiPayloadFragmentation { get; }
        protected virtual int HmacLength => 4;
        /// <summary>
        /// Usable payload of one frame after the HMAC, e.g. package length 20, fragmentation 3 and
        /// HMAC 4 give 20 * 3 - 4 = 56 bytes.
        /// </summary>
        internal int MaxFrameLength => MaximumPackageLength * MaxFapiPayloadFragmentation - HmacLength;
        internal abstract int MaximumPackageLength { get; }
        protected internal abstract int SendTimeoutInMs { get; set; }
        public FapiServiceInitializationArgs ServiceArgs { get; set; }
        public bool ConnectionActive => GetConnectionActiveState();
        public IEnumerable<IFapiContract> DiscoveredFapiContracts { get; protected set; }

        public abstract Task<bool> CloseConnectionAsync(CancellationToken cancellationToken);

        public abstract Task<int> GetTransactionCounterAsync(CancellationToken cancellationToken);

        public abstract Task<bool> OpenConnectionAsync(CancellationToken cancellationToken);

        public abstract Task<bool> OpenSessionAsync(CancellationToken cancellationToken);

        public async Task<bool> SendRequestAsync(FapiRequest fapiRequest, CancellationToken cancellationToken)
        {
            if (fapiRequest == null)
            {
                throw new ArgumentNullException(nameof(fapiRequest));
            }

            // Waiting honours the caller's token; if it is cancelled here, the semaphore was never
            // taken and the finally is not reached.
            await SendSemaphoreSlim.WaitAsync(cancellationToken);
            try
            {
                return await ChopAndSendFapiRequestsAsync(fapiRequest, cancellationToken);
            }
            finally
            {
                SendSemaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Returns true at once while a session key exists; otherwise runs one key exchange under
        /// the shared authentication semaphore.
        /// </summary>
        public async Task<bool> AuthenticateAsync(CancellationToken cancellationToken)
        {
            if (_sharedSessionKey != null && _sharedSessionKey.Any())
            {
                Log.Message($"No need to authenticate as share session key already available: {_sharedSessionKey}.", _fapiMessenger.ToString());
                return true;
            }

            await WaitAuthenticationSemaphore(cancellationToken, nameof(AuthenticateAsync));

            // ServiceArgs is rebuilt on every attempt, so each exchange uses freshly created
            // calculation providers.
            InitFapiServiceParameters();
            try
            {
                // Checked again inside the semaphore because another caller may have finished
                // authenticating while this one waited.
                if (IsAuthenticated())
                {
                    return true;
                }

                byte[] byteRequest = null;
                var authenticateRequest = ProtocolFunction.Authentication(ServiceArgs.CertificateProvider, ServiceArgs.CommHiAnalyzerProvider, ServiceArgs.EcdsaCalculation, ServiceArgs.DiffieHellmanCalculation);
                // The middle continuation yields a nested task, so the last step unwraps it with
                // Result.Result and blocks until the response arrives.
                var result = await Task.Run(() => byteRequest = authenticateRequest.ToBytes(), cancellationToken)
                    .ContinueWith(async (setupTask) => await SendRequestAsync(byteRequest, authenticateRequest.ResponseLength, cancellationToken), TaskContinuationOptions.ExecuteSynchronously)
                    .ContinueWith(executionTask =>
                    {
                        var fapiResponse = executionTask.Result.Result;
                        if (fapiResponse == null)
                        {
                            Log.Message("Authentication response is null.", _fapiMessenger.ToString());
                            return false;
                        }

                        _sharedSessionKey = authenticateRequest.GetSharedSessionKey(fapiResponse);
                        Log.Message("Share session key is available.", _fapiMessenger.ToString());
                        return true;
                    }, TaskContinuationOptions.ExecuteSynchronously);

                Log.Message($"Authentication result: {result}.", _fapiMessenger.ToString());
                return result;
            }
            catch (FapiAuthenticationException fapiAuthenticationException)
            {
                Log.Exception(fapiAuthenticationException, source: _fapiMessenger.ToString());
                return false;
            }
            catch (FapiAuthenticationResponseInvalidException fapiAuthenticationResponseInvalidException)
            {
                Log.Exception(fapiAuthenticationResponseInvalidException, source: _fapiMessenger.ToString());
                return false;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, source: _fapiMessenger.ToString());
                return false;
            }
            finally
            {
                ReleaseAuthenticationSemaphore(nameof(AuthenticateAsync));
            }
        }

        public abstract Task<byte[]> SendRequestAsync(byte[] data, int responseLength, CancellationToken cancellationToken);

        protected byte[] AppendHmacToFapiPayload(byte[] data, byte[] hmac)
        {
            return data.Concat(hmac).ToArray();
        }

        /// <summary>
        /// Without a session key the HMAC is HmacLength zero bytes, so the frame layout is the same
        /// before and after authentication.
        /// </summary>
        protected byte[] CalculateHmac(byte[] fapiPayload)
        {
            var hmac = new byte[HmacLength];
            if (_sharedSessionKey == null)
            {
                return hmac;
            }

            var hash = ServiceArgs.HmacCalculation.Calculate(_sharedSessionKey, fapiPayload);
            // Keeps the last HmacLength bytes of the hash, e.g. a 32-byte hash with length 4 gives
            // bytes 28 to 31; the hash must be at least that long.
            Array.Copy(hash, hash.Length - HmacLength, hmac, 0, HmacLength);
            return hmac;
        }

        protected async Task<bool> DiscoverContracts(CancellationToken cancellationToken)
        {
            if (_cachedDiscoveredFapiContracts != null && _cachedDiscoveredFapiContracts.Any())
            {
                Log.Message($"No need to discover contracts as cached discovered fapi contracts as available: {_cachedDiscoveredFapiContracts.Count()}", _fapiMessenger.ToString());
                DiscoveredFapiContracts = _cachedDiscoveredFapiContracts;
                return true;
            }

            // Asks for services 0 through count - 1 inclusive, e.g. a service count of 5 requests
            // ids 0 to 4.
            var discoverServicesRequest = ProtocolFunction.ServiceDiscovers(0, (byte)(_serviceCount - 1));
            var fapiResponse = await SendRequestAsync(discoverServicesRequest.ToBytes(), discoverServicesRequest.ResponseLength, cancellationToken);
            if (fapiResponse == null)
            {
                Log.Message("Discovered Service response is null.", _fapiMessenger.ToString());
                return false;
            }

            _cachedDiscoveredFapiContracts = discoverServicesRequest.GetContractVersions(fapiResponse);
            DiscoveredFapiContracts = _cachedDiscoveredFapiContracts;
            var contracts = DiscoveredFapiContracts.ToList();
            Log.Message($"Discovered contracts: {contracts.Count}.", _fapiMessenger.ToString());
            // The repository is refreshed only on a fresh discovery, and names are left empty
            // because the response carries only id and version.
            FapiRepository.AvailableFapiServices = contracts.Select(x => new FapiServiceDto(string.Empty, x.Id, x.Version));
            return true;
        }

        protected async Task<bool> DiscoverProtocolVersionAndServiceCount(CancellationToken cancellationToken)
        {
            // On a cache hit the protocol version and service count keep the values of the earlier
            // discovery.
            if (_cachedDiscoveredFapiContracts != null && _cachedDiscoveredFapiContracts.Any())
            {
                Log.Message("Do not discover Protocol Version and services as cached is available.", _fapiMessenger.ToString());
                DiscoveredFapiContracts = _cachedDiscoveredFapiContracts;
                return true;
            }

            var protocolVersionRequest = ProtocolFunction.ProtocolVersion();
            var serviceCountRequest = ProtocolFunction.ServiceCountRequest();
            // Both requests travel in one send; the response is split in the same order, e.g.
            // lengths 5 and 3 give bytes 0-4 and 5-7.
            var combinedRequest = protocolVersionRequest.ToBytes().Concat(serviceCountRequest.ToBytes()).ToArray();
            var fapiResponse = await SendRequestAsync(combinedRequest, protocolVersionRequest.ResponseLength + serviceCountRequest.ResponseLength, cancellationToken);
            if (fapiResponse == null)
            {
                Log.Message("Discover Protocol Version Response is null.", _fapiMessenger.ToString());
                return false;
            }

            var protocolVersionResponse = fapiResponse.Take(protocolVersionRequest.ResponseLength).ToArray();
            var serviceCountResponse = fapiResponse.Skip(protocolVersionRequest.ResponseLength).Take(serviceCountRequest.ResponseLength).ToArray();

            _protocolVersion = protocolVersionRequest.ResolveProtocolVersion(protocolVersionResponse);
            _serviceCount = serviceCountRequest.ResolveServiceCount(serviceCountResponse);
            Log.Message($"Protocol Version is {_protocolVersion} and service count is {_serviceCount}", _fapiMessenger.ToString());
            return true;
        }

        /// <summary>
        /// Checks run from transport to session to services, so the log names the first missing
        /// condition.
        /// </summary>
        protected virtual bool GetConnectionActiveState()
        {
            if (!_fapiMessenger.IsConnected)
            {
                Log.Warning("FAPI Session is not considered as active anymore, as messenger is not connected.");
                return false;
            }

            if (!IsAuthenticated())
            {
                Log.Warning("FAPI Session is not considered as active anymore, as session is not authenticated.");
                return false;
            }

            if (!FapiServicesDiscovered())
            {
                Log.Warning("FAPI Session is not considered as active anymore, as no FAPI Services are discovered.");
                return false;
            }

            return true;
        }

        protected void InitFapiServiceParameters()
        {
            ServiceArgs = _fapiAccessoryArgsFactory.CreateFapiAccessoryInitializationArgs();
        }

        protected bool IsAuthenticated()
        {
            return _sharedSessionKey != null && _sharedSessionKey.Any();
        }

        protected void ReleaseAuthenticationSemaphore([CallerMemberName] string memberName = "")
        {
            Log.Message(memberName + " releases Authentication Semaphore.", _fapiMessenger.ToString());
            AuthenticationSemaphoreSlim.Release();
        }

        protected void ReleaseFapiSemaphore([CallerMemberName] string memberName = "")
        {
            _fapiSemaphoreSlim.Release();
        }

        protected void ReleaseSessionStartSemaphore([CallerMemberName] string memberName = "")
        {
            Log.Message(memberName + " releases SessionStart Semaphore.", _fapiMessenger.ToString());
            _sessionStartSemaphoreSlim.Release();
        }

        /// <summary>
        /// The viewer is created from the request before the check, whether or not the request
        /// failed; a nonzero code from any data entry counts as failure.
        /// </summary>
        protected async Task<bool> CloseSessionOnFailure(FapiRequest fapiRequest, bool sendingSucceeded)
        {
            _fapiSettingViewerFactory.Create(fapiRequest);
            var errorCode = fapiRequest.GetErrorCode();
            if (!sendingSucceeded || errorCode != 0)
            {
                Log.Error("Sending FAPI Request failed.", _fapiMessenger.ToString());
                // CancellationToken.None keeps the close from being skipped when the caller's
                // token is already cancelled.
                await CloseConnectionAsync(CancellationToken.None);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only one response can be pending because _responseTcs is a single field; callers must
        /// not overlap calls on one instance.
        /// </summary>
        protected async Task<byte[]> SendFapiRequestAsync(byte[] data, int responseLength, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var cancelToken = new CancellationTokenSource(SendTimeoutInMs))
            {
                // When the timeout elapses, the pending response is faulted, so the await below
                // throws NoFapiResponseReceivedException.
                var registration = cancelToken.Token.Register(() =>
                {
                    Log.Error($"Didn't receive FAPI response in time. Exceeded timeout of {SendTimeoutInMs} ms. Request was {BitConverter.ToString(data)}.", _fapiMessenger.ToString());
                    _responseTcs.TrySetException(new NoFapiResponseReceivedException($"Exceeded timeout of {SendTimeoutInMs} ms. Request was {BitConverter.ToString(data)}."));
                });
                _responseTcs = new TaskCompletionSource<byte[]>();
                // Cancelling the caller's token cancels the pending response, so the await throws
                // instead of waiting for the timeout.
                using var cancelRegistration = cancellationToken.Register(() => _responseTcs.TrySetCanceled(cancellationToken));

                // Null is returned only when the messenger reports a failed send; a missing
                // response surfaces as an exception.
                if (!await _fapiMessenger.SendRequestAsync(data, responseLength, cancelToken.Token))
                {
                    Log.Message("Sending FAPI request failed.", _fapiMessenger.ToString());
                    registration.Dispose();
                    return null;
                }

                await _responseTcs.Task;
                registration.Dispose();
            }
            return _responseTcs.Task.Result;
        }

        protected Task<bool> StartFapiResponses(CancellationToken cancellationToken)
        {
            return _fapiMessenger.StartUpdatesAsync(OnFapiResponseReceived, cancellationToken);
        }

        protected Task<bool> StopFapiResponses(CancellationToken cancellationToken)
        {
            return _fapiMessenger.StopUpdatesAsync(OnFapiResponseReceived, cancellationToken);
        }

        protected async Task WaitAuthenticationSemaphore(CancellationToken cancellationToken, [CallerMemberName] string memberName = "")
        {
            if (AuthenticationSemaphoreSlim.CurrentCount == 0)
            {
                Log.Message(memberName + " is not allowed to enter Authentication Semaphore right now.", _fapiMessenger.ToString());
            }
            await AuthenticationSemaphoreSlim.WaitAsync(cancellationToken);
            Log.Message(memberName + " entered Authentication Semaphore.", _fapiMessenger.ToString());
        }

        protected async Task WaitFapiSemaphore(CancellationToken cancellationToken, [CallerMemberName] string memberName = "")
        {
            if (_fapiSemaphoreSlim.CurrentCount == 0)
            {
                Log.Message(memberName + " is not allowed to enter FAPI Semaphore right now.", _fapiMessenger.ToString());
            }
            await _fapiSemaphoreSlim.WaitAsync(cancellationToken);
        }

        protected async Task WaitSessionStartSemaphore(CancellationToken cancellationToken, [CallerMemberName] string memberName = "")
        {
            if (_sessionStartSemaphoreSlim.CurrentCount == 0)
            {
                Log.Message(memberName + " is not allowed to enter SessionStart Semaphore right now.", _fapiMessenger.ToString());
            }
            await _sessionStartSemaphoreSlim.WaitAsync(cancellationToken);
            Log.Message(memberName + " entered SessionStart Semaphore.", _fapiMessenger.ToString());
        }

        /// <summary>
        /// Splits the response into each request's answer buffer in frame order, e.g. answers of 2
        /// and 3 bytes take bytes 0-1 and 2-4.
        /// </summary>
        private void AssignResponseToFapiRequestDataInstance(IEnumerable<FapiRequestData> frame, byte[] responseData)
        {
            var counter = 0;
            foreach (var data in frame)
            {
                Buffer.BlockCopy(responseData, counter, data.AnswerStream, 0, data.AnswerStream.Length);
                counter += data.AnswerStream.Length;
            }
        }

        private bool FapiServicesDiscovered()
        {
            return DiscoveredFapiContracts != null && DiscoveredFapiContracts.Any();
        }

        /// <summary>
        /// Faulting the pending response wakes a waiting sender immediately instead of letting it
        /// run into the send timeout.
        /// </summary>
        protected virtual void OnDeviceDisconnected(object sender, bool e)
        {
            Log.Message("Disconnected. Cleaning Fapi Contracts..", _fapiMessenger.ToString());
            DiscoveredFapiContracts = null;
            _responseTcs?.TrySetException(new DisconnectedWhileAwaitingFapiResponseException());
        }

        protected abstract void OnFapiResponseReceived(object sender, byte[] fapiResponseData);

        /// <summary>
        /// Sends frames of at most MaxFrameLength until the framing yields an empty frame; stops at
        /// the first failed frame, with earlier answers already assigned.
        /// </summary>
        protected async Task<bool> SendFapiFrames(FapiFraming fapiFraming, CancellationToken cancellationToken)
        {
            var frameSize = MaxFrameLength;
            var nextFrame = fapiFraming.GetNextFrame(frameSize).ToList();
            while (nextFrame.Any())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var framedRequestData = fapiFraming.CreateRequestBuffer(nextFrame);
                var answerRequestData = fapiFraming.CreateAnswerBuffer(nextFrame);
                var answer = await SendRequestAsync(framedRequestData, answerRequestData.Length, cancellationToken);
                if (answer == null)
                {
                    Log.Error("Sending FAPI frame failed.", _fapiMessenger.ToString());
                    return false;
                }

                AssignResponseToFapiRequestDataInstance(nextFrame, answer);
                nextFrame = fapiFraming.GetNextFrame(frameSize).ToList();
            }

            return true;
        }

        protected abstract Task<bool> ChopAndSendFapiRequestsAsync(FapiRequest fapiRequest, CancellationToken cancellationToken);
    }
}
