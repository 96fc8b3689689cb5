using System;
using System.Threading;
using System.Threading.Tasks;

namespace FapiProtocol.Core.Contracts
{
    public interface IFapiMessenger
    {
        bool IsConnected { get; }
        int MaximumPackageLength { get; }

        event EventHandler<bool> DeviceDisconnected;
        /// <summary>
        /// responseLength gives the number of answer bytes the caller expects.
        /// </summary>
        Task<bool> SendRequestAsync(byte[] request, int responseLength, CancellationToken cancellationToken);
        Task<bool> StartUpdatesAsync(EventHandler<byte[]> responseHandler, CancellationToken cancellationToken);
        /// <summary>
        /// Takes the handler to detach, so pass the one given to StartUpdatesAsync.
        /// </summary>
        Task<bool> StopUpdatesAsync(EventHandler<byte[]> responseHandler, CancellationToken cancellationToken);
    }
}
