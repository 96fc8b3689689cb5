using System;

namespace FapiProtocol.Core.Contracts
{
    /// <summary>
    /// A service contract reported by the device, with its ID and version.
    /// </summary>
    public interface IFapiContract
    {
        int Id { get; }
        Version Version { get; }
    }
}
