// Stand-in for the outside packages DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider(.Contracts):
// the crypto of the FAPI authentication on System.Security.Cryptography, P-256 (ECDH, ECDSA with SHA-256, HMAC-SHA256).
using System.Linq;
using System.Security.Cryptography;

namespace DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider.Contracts
{
    public interface ICertificateProvider
    {
        byte[] GetCertificate();
    }

    public interface ICommHiAnalyzerProvider
    {
        byte[] GetCommHiAnalyzer();
    }

    public interface ICommHiAnalyzerProviderManager
    {
        void Initialize();
    }

    public interface IDiffieHellmanCalculation
    {
        void GenerateKeyPair();
        byte[] GetAnalyzingString();
        byte[] CalculateSharedKey(byte[] publicKey);
    }

    public interface IEcdsaCalculation
    {
        void SetAnalyzeString(byte[] privateKey);
        byte[] SignDigest(byte[] data);
    }

    public interface IHmacCalculation
    {
        byte[] Calculate(byte[] key, byte[] data);
    }
}

namespace DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider
{
    using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider.Contracts;

    public class CommHiAnalyzerProviderManager : ICommHiAnalyzerProviderManager
    {
        // System.Security.Cryptography needs no set-up.
        public void Initialize()
        {
        }
    }

    public class DiffieHellmanCalculation : IDiffieHellmanCalculation
    {
        private ECDiffieHellman _keyPair;

        public void GenerateKeyPair() => _keyPair = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        public byte[] GetAnalyzingString()
        {
            var q = _keyPair.ExportParameters(false).Q;
            return q.X.Concat(q.Y).ToArray();
        }

        public byte[] CalculateSharedKey(byte[] publicKey)
        {
            var parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = publicKey.Take(32).ToArray(), Y = publicKey.Skip(32).Take(32).ToArray() }
            };
            using var other = ECDiffieHellman.Create(parameters);
            return _keyPair.DeriveRawSecretAgreement(other.PublicKey);
        }
    }

    public class EcdsaCalculation : IEcdsaCalculation
    {
        private ECDsa _key;

        public void SetAnalyzeString(byte[] privateKey)
        {
            _key = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = privateKey });
        }

        public byte[] SignDigest(byte[] data) => _key.SignData(data, HashAlgorithmName.SHA256);
    }

    public class HmacCalculation : IHmacCalculation
    {
        public byte[] Calculate(byte[] key, byte[] data) => HMACSHA256.HashData(key, data);
    }
}
