// Stand-in for the outside packages FapiAccessLayer and FapiAccessLayer.Abstractions: the request generator and
// the setting viewer that the library hands out; none of their members is called.
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;

namespace FapiAccessLayer.Abstractions
{
    public interface IFapiRequestGenerator
    {
    }

    public interface IFapiSettingViewer
    {
    }

    public interface IUnknownStepCallback
    {
    }
}

namespace FapiAccessLayer
{
    using FapiAccessLayer.Abstractions;

    public class FapiRequestBuilder
    {
    }

    public class FapiRequestGenerator : IFapiRequestGenerator
    {
        public static IFapiRequestGenerator Create(FapiRequestBuilder builder) => new FapiRequestGenerator();
    }

    public class FapiSettingViewer : IFapiSettingViewer
    {
        public static IFapiSettingViewer Create(FapiRequest request, IUnknownStepCallback unknownStepCallback) => new FapiSettingViewer();
    }
}
