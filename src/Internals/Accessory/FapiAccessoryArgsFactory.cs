using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider.Contracts;

namespace FapiProtocol.Core.Internals.Accessory
{
    internal class FapiAccessoryArgsFactory : IFapiAccessoryArgsFactory
    {
        private readonly ICommHiAnalyzerProviderManager _commHiAnalyzerProviderManager;
        private readonly IDiffieHellmanCalculation _diffieHellmanCalculation;
        private readonly IEcdsaCalculation _ecdsaCalculation;
        private readonly IFapiAccessoryProvider _fapiAccessoryProvider;
        private readonly IHmacCalculation _hmacCalculation;

        private ICertificateProvider _certificateProvider;
        private ICommHiAnalyzerProvider _commHiAnalyzerProvider;

        public FapiAccessoryArgsFactory(
            IFapiAccessoryProvider fapiAccessoryProvider,
            IEcdsaCalculation ecdsaCalculation,
            IDiffieHellmanCalculation diffieHellmanCalculation,
            ICommHiAnalyzerProviderManager commHiAnalyzerProviderManager,
            IHmacCalculation hmacCalculation)
        {
            _fapiAccessoryProvider = fapiAccessoryProvider;
            _ecdsaCalculation = ecdsaCalculation;
            _diffieHellmanCalculation = diffieHellmanCalculation;
            _commHiAnalyzerProviderManager = commHiAnalyzerProviderManager;
            _hmacCalculation = hmacCalculation;

            // Runs once per factory, before any args are created.
            _commHiAnalyzerProviderManager.Initialize();
        }

        public FapiServiceInitializationArgs CreateFapiAccessoryInitializationArgs()
        {
            // Providers are resolved on first use and then reused for later calls.
            ResolveFapiResources();
            return new FapiServiceInitializationArgs(_ecdsaCalculation, _diffieHellmanCalculation, _commHiAnalyzerProviderManager, _hmacCalculation, _commHiAnalyzerProvider, _certificateProvider);
        }

        private void ResolveFapiResources()
        {
            // ??= keeps the first non-null provider, so every args object shares the same
            // instances; a null result is retried on the next call.
            _certificateProvider ??= _fapiAccessoryProvider.ResolveCertificateProvider();
            _commHiAnalyzerProvider ??= _fapiAccessoryProvider.ResolveCommHiAnalyzerProvider();
        }
    }
}
