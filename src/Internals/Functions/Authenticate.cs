using System.Collections.Generic;
using System.Linq;
using FapiProtocol.Core.Exceptions;
using FapiProtocol.Core.Models;
using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider.Contracts;

namespace FapiProtocol.Core.Internals.Functions
{
    /// <summary>
    /// Authentication request. It sends the certificate, key material and signature, and turns the
    /// answer into a shared session key.
    /// </summary>
    internal class Authenticate : ProtocolFunction
    {
        private readonly ICertificateProvider _certificateProvider;
        private readonly ICommHiAnalyzerProvider _commHiAnalyzerProvider;
        private readonly IDiffieHellmanCalculation _diffieHellmanCalculation;
        private readonly IEcdsaCalculation _ecdsaCalculation;

        /// <summary>
        /// The answer is 4 leading bytes, the first being the status, plus 64 bytes passed on for
        /// the shared key.
        /// </summary>
        public override int ResponseLength => 68;

        internal Authenticate(ICertificateProvider certificateProvider, ICommHiAnalyzerProvider commHiAnalyzerProvider, IEcdsaCalculation ecdsaCalculation, IDiffieHellmanCalculation diffieHellmanCalculation)
            : base(ProtocolFunctionIdentifier.Authenticate)
        {
            _certificateProvider = certificateProvider;
            _commHiAnalyzerProvider = commHiAnalyzerProvider;
            _ecdsaCalculation = ecdsaCalculation;
            _diffieHellmanCalculation = diffieHellmanCalculation;
        }

        internal byte[] GetSharedSessionKey(byte[] answerData)
        {
            // The first byte is a status: 0 is success, 11 to 13 map to specific exceptions, and
            // any other value is reported as unknown.
            switch (answerData[0])
            {
                case 0:
                    // Length is checked only on success, so error answers may be shorter.
                    if (answerData.Length != ResponseLength)
                    {
                        throw new FapiAuthenticationResponseInvalidException(answerData.Length);
                    }

                    // The first 4 bytes are not part of the key data.
                    return _diffieHellmanCalculation.CalculateSharedKey(answerData.Skip(4).ToArray());
                case (byte)FapiErrorCode.ErrorAuthFailed:
                    throw new FapiAuthenticationFailedException();
                case (byte)FapiErrorCode.ErrorAuthInvalid:
                    throw new FapiAuthenticationInvalidException();
                case (byte)FapiErrorCode.ErrorCertExpired:
                    throw new FapiCertificateExpiredException();
                default:
                    throw new FapiUnknownAuthenticationErrorException(answerData[0]);
            }
        }

        internal override byte[] ToBytes()
        {
            var requestBytes = base.ToBytes();
            var certificateBytes = _certificateProvider.GetCertificate();
            var commHiAnalyzerBytes = _commHiAnalyzerProvider.GetCommHiAnalyzer();

            // The analyze string must be set before the digest is signed below.
            _ecdsaCalculation.SetAnalyzeString(commHiAnalyzerBytes);
            // The key pair is generated here, so ToBytes must run before GetSharedSessionKey
            // receives the answer.
            _diffieHellmanCalculation.GenerateKeyPair();

            var analyzingString = _diffieHellmanCalculation.GetAnalyzingString();
            var signedDigest = _ecdsaCalculation.SignDigest(analyzingString);

            // Order is the 4-byte header, then certificate, analyzing string and signature. No
            // length prefixes are written.
            var requestData = new List<byte>();
            requestData.AddRange(requestBytes);
            requestData.AddRange(certificateBytes);
            requestData.AddRange(analyzingString);
            requestData.AddRange(signedDigest);

            return requestData.ToArray();
        }
    }

    /// <summary>
    /// Base of the protocol functions: it builds the 4-byte request header and declares the
    /// expected answer length.
    /// </summary>
    internal abstract class ProtocolFunction
    {
        protected readonly ProtocolFunctionIdentifier ProtocolFunctionIdentifier;
        public abstract int ResponseLength { get; }

        protected ProtocolFunction(ProtocolFunctionIdentifier protocolFunctionIdentifier)
        {
            ProtocolFunctionIdentifier = protocolFunctionIdentifier;
        }

        internal static Authenticate Authentication(ICertificateProvider certificateProvider, ICommHiAnalyzerProvider commHiAnalyzerProvider, IEcdsaCalculation ecdsaCalculation, IDiffieHellmanCalculation diffieHellmanCalculation)
        {
            return new Authenticate(certificateProvider, commHiAnalyzerProvider, ecdsaCalculation, diffieHellmanCalculation);
        }

        /// <summary>
        /// Returns the function class Version, not System.Version.
        /// </summary>
        internal static Version ProtocolVersion()
        {
            return new Version();
        }

        internal static ServiceCount ServiceCountRequest()
        {
            return new ServiceCount();
        }

        internal static Services ServiceDiscovers(byte fromIndex, byte toIndex)
        {
            return new Services(fromIndex, toIndex);
        }

        /// <summary>
        /// The identifier goes in bits 3 to 7 of the last byte, so it must stay below 32.
        /// Authenticate (0x0C) gives 0x60.
        /// </summary>
        internal virtual byte[] ToBytes()
        {
            return new byte[]
            {
                0x00,
                0x00,
                0x00,
                (byte)((byte)ProtocolFunctionIdentifier << 3)
            };
        }
    }
}
