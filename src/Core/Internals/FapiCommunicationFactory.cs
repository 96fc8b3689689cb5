/*
 * Creates the two communication clients over a caller-supplied messenger. Each factory method
 * checks its arguments before building anything, then passes both injected factories on to the new
 * client. The GATT variant also takes a four-byte random ID; the PIP variant needs only the
 * messenger.
 */
using System;
using FapiProtocol.Core.Contracts;
using FapiProtocol.Core.Internals.Accessory;

namespace FapiProtocol.Core.Internals
{
    internal class FapiCommunicationFactory : IFapiCommunicationFactory
    {
        /// <summary>
        /// Injected once and shared by every client this factory creates.
        /// </summary>
        private readonly IFapiAccessoryArgsFactory _fapiAccessoryArgsFactory;
        private readonly IFapiSettingViewerFactory _fapiSettingViewerFactory;

        public FapiCommunicationFactory(
            IFapiAccessoryArgsFactory fapiAccessoryArgsFactory,
            IFapiSettingViewerFactory fapiSettingViewerFactory)
        {
            _fapiAccessoryArgsFactory = fapiAccessoryArgsFactory;
            _fapiSettingViewerFactory = fapiSettingViewerFactory;
        }

        /// <summary>
        /// A null messenger or null ID throws ArgumentNullException, checked in that order. An ID
        /// of any length other than 4 (for example 3 or 5 bytes) throws
        /// ArgumentOutOfRangeException, so no client is ever built with a malformed ID.
        /// </summary>
        public IFapiCommunication CreateGattClient(IFapiMessenger fapiMessenger, byte[] randomId)
        {
            if (fapiMessenger == null)
            {
                throw new ArgumentNullException(nameof(fapiMessenger));
            }
            
            if (randomId == null)
            {
                throw new ArgumentNullException(nameof(randomId));
            }

            if (randomId.Length != 4)
            {
                throw new ArgumentOutOfRangeException(nameof(randomId), "Passed RandomID is invalid. It must be of length 4.");
            }

            // The GATT client's constructor takes the two factories before the messenger.
            return new GattFapiMultiClient(_fapiAccessoryArgsFactory, _fapiSettingViewerFactory, fapiMessenger, randomId);
        }

        public IFapiCommunication CreatePipClient(IFapiMessenger fapiMessenger)
        {
            if (fapiMessenger == null)
            {
                throw new ArgumentNullException(nameof(fapiMessenger));
            }

            // This constructor takes the factories in a different order, with the messenger
            // between them, so parameters here are not interchangeable with the GATT call above.
            return new FapiCommunicationPip(_fapiAccessoryArgsFactory, fapiMessenger, _fapiSettingViewerFactory);
        }
    }
}
