using FapiProtocol.Core.Contracts;
using FapiProtocol.Core.Internals;
using FapiProtocol.Core.Internals.Accessory;
using ParStore.Api;
using ParStore.Contracts;
using System.Numerics;
using RENBEVIA.Foundation.Locator.Basic;

namespace FapiProtocol.Core
{
    /// <summary>
    /// Members here are kept though nothing calls them by name, so the unused-member warning is
    /// suppressed for the class.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE0051:Nicht verwendete private Member entfernen", Justification = "<Ausstehend>")]
    internal static class FapiProtocolBase
    {
        /// <summary>
        /// Registers the core singletons into the given collection and references the Complex
        /// members below.
        /// </summary>
        public static void RegisterCoreClasses(IBasicServiceCollection serviceCollection)
        {
            // The store access is created once, here at registration, and the same instance is
            // handed to every consumer.
            serviceCollection.RegisterInstance<ParStoreClientServiceAccess>(StoreAccessFactory.CreateAccessForFapiClient());
            serviceCollection.RegisterSingleton<IFapiAccessoryArgsFactory, FapiAccessoryArgsFactory>();
            serviceCollection.RegisterSingleton<IFapiCommunicationFactory, FapiCommunicationFactory>();
            serviceCollection.RegisterSingleton<IFapiProtocolFunctionFactory, FapiProtocolFunctionFactory>();
            serviceCollection.RegisterSingleton<IFapiErrorCodeParser, FapiErrorCodeParser>();
            serviceCollection.RegisterSingleton<IFapiSettingViewerFactory, FapiSettingViewerFactory>();
            serviceCollection.RegisterSingleton<IFapiRequestGeneratorFactory, FapiRequestGeneratorFactory>();

            LinkerPleaseInclude();
        }

        /// <summary>
        /// Results are discarded; the calls only reference these Complex members so that trimming
        /// keeps them in the build.
        /// </summary>
        private static void LinkerPleaseInclude()
        {
            Complex left = 1, right = 1;

            Complex.Add(left, right);
            Complex.Subtract(left, right);
            Complex.Multiply(left, right);
            Complex.Divide(left, right);
            Complex.Pow(left, 1);
            Complex.Abs(1);
            Complex.Log10(1);
            Complex.Log(1, 1);
        }
    }
}
