/*
 * Runs the shared FAPI protocol flow over a messenger for the PIP path. Opening a connection first
 * starts the response stream, then, unless already authenticated, discovers the protocol version
 * and service count, then the contracts, then authenticates; each step must succeed before the
 * next runs. The open methods are guarded by a session-start semaphore, and raw requests by a
 * separate FAPI semaphore. Replies arrive through OnFapiResponseReceived, which completes the
 * pending _responseTcs that the base awaits. Closing stops responses and clears the session key,
 * protocol version and discovered contracts, so a later open starts from scratch.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FapiProtocol.Core.Contracts;
using FapiProtocol.Core.Exceptions;
using FapiProtocol.Core.Internals.Accessory;
using FapiProtocol.Core.Internals.Optimization;
using FapiProtocol.Core.Models;
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;
using RENBEVIA.Foundation.Logger;

namespace FapiProtocol.Core.Internals
{
    internal class FapiCommunicationPip : FapiCommunicationBase
    {
        /// <summary>
        /// Ten seconds (10,000 ms) by default; the property is settable, so callers can change it
        /// per instance.
        /// </summary>
        protected internal override int SendTimeoutInMs { get; set; } = 10_000;

        public FapiCommunicationPip(
            IFapiAccessoryArgsFactory fapiAccessoryArgsFactory,
            IFapiMessenger fapiMessenger,
            IFapiSettingViewerFactory fapiSettingViewerFactory)
            : base(fapiAccessoryArgsFactory, fapiMessenger, fapiSettingViewerFactory)
        {
        }
        
        /// <summary>
        /// Always one on this path, whatever the messenger reports.
        /// </summary>
        protected override int MaxFapiPayloadFragmentation { get { return 1; } }
        /// <summary>
        /// Delegated to the messenger, so the limit follows whatever transport the messenger wraps.
        /// </summary>
        internal override int MaximumPackageLength { get { return _fapiMessenger.MaximumPackageLength; } }
        
        /// <summary>
        /// Cancellation is checked before anything else. A disconnected messenger throws rather
        /// than returning false. FapiException is logged and rethrown; any other exception is
        /// logged and reported as false, which can leave the cached session state uncleared.
        /// </summary>
        public override async Task<bool> CloseConnectionAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!_fapiMessenger.IsConnected)
            {
                throw new FapiDeviceNotConnectedException();
            }

            try
            {
                Log.Message("Closing FAPI connection.", _fapiMessenger.ToString());
                
                // Responses are stopped before the cached state is cleared below.
                await StopFapiResponses(cancellationToken);
                
                _sharedSessionKey = null;
                _protocolVersion = 0;
                // Both the cache and the public property become an empty sequence rather than
                // null, so readers can enumerate them safely after close.
                _cachedDiscoveredFapiContracts = DiscoveredFapiContracts = Enumerable.Empty<IFapiContract>();
                
                Log.Message("Closed FAPI connection.", _fapiMessenger.ToString());
                return true;
            }
            catch (FapiException e)
            {
                Log.Exception(e, logChannel: LogChannels.Default, context: _fapiMessenger.ToString());
                throw;
            }
            catch (Exception e)
            {
                Log.Exception(e, logChannel: LogChannels.Default, context: _fapiMessenger.ToString());
                return false;
            }
        }

        /// <summary>
        /// Each data set in the request becomes one FapiFraming built from its FapiRequestData
        /// items; items of any other type are dropped by OfType. The values are copied with ToList
        /// before the loop starts. The first failed send stops the loop, so later sets are never
        /// sent. CloseSessionOnFailure is then called with the combined result, and its answer is
        /// ANDed in. For example, if every send succeeds and the close step returns true, the
        /// result is true; if any send failed, the result is false whatever the close step returns.
        /// </summary>
        protected override async Task<bool> ChopAndSendFapiRequestsAsync(FapiRequest fapiRequest, CancellationToken cancellationToken)
        {
            bool success = true;

            foreach (var fapiRequestDataSet in fapiRequest.Data.Values.ToList())
            {
                cancellationToken.ThrowIfCancellationRequested();

                var preparedData = fapiRequestDataSet.Data.OfType<FapiRequestData>().ToArray();
                var fapiFrames = new FapiFraming(preparedData);

                success &= await SendFapiFrames(fapiFrames, cancellationToken);
                if (!success)
                {
                    Log.Error("Sending FAPI Frame failed. Ignoring further frames.", _fapiMessenger.ToString());
                    break;
                }
            }

            success &= await CloseSessionOnFailure(fapiRequest, success);
            return success;
        }

        public override Task<int> GetTransactionCounterAsync(CancellationToken cancellationToken)
        {
            // The method is not async, so this throws at the call itself instead of returning a
            // faulted task.
            throw new NotSupportedException("Getting the TransactionCounter via PIP is not supported!");
        }

        public override async Task<bool> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            // This check runs before the semaphore is taken, so an active connection returns true
            // at once without waiting.
            if (ConnectionActive)
            {
                Log.Message("FAPI Session was already active when calling OpenConnectionAsync", _fapiMessenger.ToString());
                return true;
            }

            await WaitSessionStartSemaphore(cancellationToken, nameof(OpenConnectionAsync));

            try
            {
                if (!await StartFapiResponses(cancellationToken))
                {
                    return false;
                }

                // If the session is already authenticated after responses start, discovery and
                // authentication are skipped.
                if (IsAuthenticated())
                {
                    return true;
                }

                Log.Message("Opening FAPI Connection.", _fapiMessenger.ToString());

                if (!await DiscoverProtocolVersionAndServiceCount(cancellationToken))
                {
                    Log.Message("Discovering protocol version and service count failed.", _fapiMessenger.ToString());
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
            catch (Exception e)
            {
                Log.Exception(e, logChannel: LogChannels.Default, context: _fapiMessenger.ToString());
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the semaphore is never
                // left held.
                ReleaseSessionStartSemaphore(nameof(OpenConnectionAsync));
            }
        }

        /// <summary>
        /// Only starts the response stream. Unlike OpenConnectionAsync, it does no discovery or
        /// authentication.
        /// </summary>
        public override async Task<bool> OpenSessionAsync(CancellationToken cancellationToken)
        {
            if (ConnectionActive)
            {
                Log.Message("FAPI Session was already active when calling OpenSessionAsync", _fapiMessenger.ToString());
                return true;
            }

            await WaitSessionStartSemaphore(cancellationToken, nameof(OpenSessionAsync));

            try
            {
                return await StartFapiResponses(cancellationToken);
            }
            catch (Exception e)
            {
                Log.Exception(e, logChannel: LogChannels.Default, context: _fapiMessenger.ToString());
                return false;
            }
            finally
            {
                ReleaseSessionStartSemaphore(nameof(OpenSessionAsync));
            }
        }

        /// <summary>
        /// The HMAC is computed over the unmodified data and then appended, and the combined
        /// payload is sent. The FAPI semaphore lets only one such request run at a time. Exceptions
        /// are not caught here, so they reach the caller after the semaphore is released.
        /// </summary>
        public override async Task<byte[]> SendRequestAsync(byte[] data, int responseLength, CancellationToken cancellationToken)
        {
            await WaitFapiSemaphore(cancellationToken, nameof(SendRequestAsync));

            try
            {
                return await SendFapiRequestAsync(AppendHmacToFapiPayload(data, CalculateHmac(data)), responseLength, cancellationToken);
            }
            finally
            {
                ReleaseFapiSemaphore(nameof(SendRequestAsync));
            }
        }

        public override event EventHandler<TransactionCounterChangedArgs> TransactionCounterChanged;

        protected override void OnFapiResponseReceived(object sender, byte[] fapiResponseData)
        {
            // TrySetResult keeps only the first reply for the current completion source; a second
            // reply is ignored instead of throwing.
            _responseTcs.TrySetResult(fapiResponseData);
        }
    }
}
