using FapiProtocol.Core.Internals.Accessory;
using RENBEVIA.Foundation.Locator.Basic;

namespace FapiProtocol.Core
{
    public static class FapiProtocolModule
    {
        public static void RegisterClasses(IBasicServiceCollection serviceCollection)
        {
            FapiProtocolBase.RegisterCoreClasses(serviceCollection);
            serviceCollection.RegisterSingleton<IFapiAccessoryProvider, FapiAccessoryProvider>();
        }
    }
}
