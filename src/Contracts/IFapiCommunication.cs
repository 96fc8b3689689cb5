using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FapiProtocol.Core.Models;
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;

namespace FapiProtocol.Core.Contracts
{
    /// <summary>
    /// Connection-level FAPI client. Every operation takes a cancellation token and reports success
    /// through its Task&lt;bool&gt; result.
    /// </summary>
    public interface IFapiCommunication
    {
        bool ConnectionActive { get; }
        /// <summary>
        /// Service contracts found on the device.
        /// </summary>
        IEnumerable<IFapiContract> DiscoveredFapiContracts { get; }
        event EventHandler<TransactionCounterChangedArgs> TransactionCounterChanged;
        Task<bool> AuthenticateAsync(CancellationToken cancellationToken);
        Task<bool> CloseConnectionAsync(CancellationToken cancellationToken);
        Task<int> GetTransactionCounterAsync(CancellationToken cancellationToken);
        Task<bool> OpenConnectionAsync(CancellationToken cancellationToken);
        Task<bool> OpenSessionAsync(CancellationToken cancellationToken);
        Task<bool> SendRequestAsync(FapiRequest fapiRequest, CancellationToken cancellationToken);
    }
}
