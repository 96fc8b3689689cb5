using FapiAccessLayer.Abstractions;
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;

namespace FapiProtocol.Core.Contracts
{
    public interface IFapiSettingViewerFactory
    {
        /// <summary>
        /// Creates a setting viewer for the given FAPI request.
        /// </summary>
        IFapiSettingViewer Create(FapiRequest fapiRequest);
    }
}
