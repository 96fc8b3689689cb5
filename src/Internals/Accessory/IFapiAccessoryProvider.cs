using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider.Contracts;

namespace FapiProtocol.Core.Internals.Accessory
{
    /// <summary>
    /// Resolves the certificate and analyzer providers. FapiAccessoryArgsFactory caches what these
    /// return.
    /// </summary>
    internal interface IFapiAccessoryProvider
    {
        ICertificateProvider ResolveCertificateProvider();
        ICommHiAnalyzerProvider ResolveCommHiAnalyzerProvider();
    }
}
