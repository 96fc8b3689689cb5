namespace FapiProtocol.Core.Contracts
{
    public interface IFapiCommunicationFactory
    {
        /// <summary>
        /// The GATT client needs a random ID; the PIP client does not.
        /// </summary>
        IFapiCommunication CreateGattClient(IFapiMessenger fapiMessenger, byte[] randomId);
        IFapiCommunication CreatePipClient(IFapiMessenger fapiMessenger);
    }
}
