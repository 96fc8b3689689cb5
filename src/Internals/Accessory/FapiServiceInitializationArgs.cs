using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider.Contracts;

namespace FapiProtocol.Core.Internals.Accessory
{
    /// <summary>
    /// Immutable bundle of the calculators and providers an accessory service starts with.
    /// </summary>
    internal class FapiServiceInitializationArgs
    {
        public ICertificateProvider CertificateProvider { get; }
        public ICommHiAnalyzerProvider CommHiAnalyzerProvider { get; }
        public ICommHiAnalyzerProviderManager CommHiAnalyzerProviderManager { get; }
        public IDiffieHellmanCalculation DiffieHellmanCalculation { get; }
        public IEcdsaCalculation EcdsaCalculation { get; }
        public IHmacCalculation HmacCalculation { get; }

        /// <summary>
        /// All references are stored exactly as given, and null is not checked here.
        /// </summary>
        public FapiServiceInitializationArgs(
            IEcdsaCalculation ecdsaCalculation,
            IDiffieHellmanCalculation diffieHellmanCalculation,
            ICommHiAnalyzerProviderManager commHiAnalyzerProviderManager,
            IHmacCalculation hmacCalculation,
            ICommHiAnalyzerProvider commHiAnalyzerProvider,
            ICertificateProvider certificateProvider)
        {
            EcdsaCalculation = ecdsaCalculation;
            DiffieHellmanCalculation = diffieHellmanCalculation;
            CommHiAnalyzerProviderManager = commHiAnalyzerProviderManager;
            HmacCalculation = hmacCalculation;
            CommHiAnalyzerProvider = commHiAnalyzerProvider;
            CertificateProvider = certificateProvider;
        }
    }
}
