using System;
using System.Linq;
using System.Security.Cryptography;
using FapiProtocol.Core.Contracts;
using FapiProtocol.Core.Internals.Accessory;
using FapiProtocol.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using ParStore.Contracts;
using Xunit;

namespace FapiProtocol.Core.Tests
{
    public class StartTests
    {
        [Fact]
        public void Provider_AfterRegisterClasses_GivesTheLibrarysServices()
        {
            var provider = new FapiTestHost().Provider;

            Assert.NotNull(provider.GetRequiredService<IFapiCommunicationFactory>());
            Assert.NotNull(provider.GetRequiredService<IFapiErrorCodeParser>());
            Assert.NotNull(provider.GetRequiredService<IFapiSettingViewerFactory>());
            Assert.NotNull(provider.GetRequiredService<IFapiRequestGeneratorFactory>().Create());
            Assert.NotNull(provider.GetRequiredService<IFapiProtocolFunctionFactory>());
            Assert.NotNull(provider.GetRequiredService<ParStoreClientServiceAccess>());
        }

        [Fact]
        public void CommunicationFactory_CreatesClients_AndRefusesInvalidArguments()
        {
            var factory = new FapiTestHost().Provider.GetRequiredService<IFapiCommunicationFactory>();
            var device = FapiTestHost.GattDevice();

            // Clients start unconnected. The byte array must be exactly 4 long: 3 is out of range,
            // and null is rejected.
            Assert.False(factory.CreateGattClient(device, new byte[4]).ConnectionActive);
            Assert.False(factory.CreatePipClient(FapiTestHost.PipDevice()).ConnectionActive);
            Assert.Throws<ArgumentNullException>(() => factory.CreateGattClient(null, new byte[4]));
            Assert.Throws<ArgumentNullException>(() => factory.CreateGattClient(device, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => factory.CreateGattClient(device, new byte[3]));
            Assert.Throws<ArgumentNullException>(() => factory.CreatePipClient(null));
        }

        [Fact]
        public void ErrorCodeParser_DescribesDefinedAndUndefinedCodes()
        {
            var parser = new FapiTestHost().Provider.GetRequiredService<IFapiErrorCodeParser>();

            Assert.Equal("4: ErrorUnknownServiceId", parser.ToErrorCodeDescription(4));
            // A code with no defined name keeps its number and is described as UndefinedError.
            Assert.Equal("200: UndefinedError", parser.ToErrorCodeDescription(200));
        }

        [Fact]
        public void SettingViewerFactory_TracksNonZeroErrorCodeOnly()
        {
            var tracker = new RecordingAppCenterTracker();
            var factory = new FapiTestHost(tracker).Provider.GetRequiredService<IFapiSettingViewerFactory>();
            var succeeded = FapiTestHost.Request((1, 10, 0, 0));
            var failed = FapiTestHost.Request((1, 10, 0, 0), (9, 1, 0, 0));
            // Byte 3 of an answer holds the error code. Here it is set on the second answer, so
            // only the failed request carries code 4.
            FapiTestHost.Answers(failed)[1][3] = 4;

            Assert.NotNull(factory.Create(succeeded));
            // A request whose error code is 0 must record no tracking event.
            Assert.Empty(tracker.Events);
            Assert.Equal(0, succeeded.GetErrorCode());

            factory.Create(failed);
            Assert.Equal(4, failed.GetErrorCode());
            Assert.Equal("4: ErrorUnknownServiceId", Assert.Single(tracker.Events).Properties["Error code"]);
        }

        [Fact]
        public void AccessoryProvider_KeyFromTheImage_IsThePrivateKeyOfTheCertificate()
        {
            var accessoryProvider = new FapiTestHost().Provider.GetRequiredService<IFapiAccessoryProvider>();

            var certificate = accessoryProvider.ResolveCertificateProvider().GetCertificate();
            var analyzerProvider = accessoryProvider.ResolveCommHiAnalyzerProvider();
            var privateKey = analyzerProvider.GetCommHiAnalyzer();

            // Repeated calls must give the same key bytes.
            Assert.Equal(privateKey, analyzerProvider.GetCommHiAnalyzer());
            // The bytes are used as the P-256 private scalar D. The certificate must equal the
            // derived public point, X followed by Y, each 32 bytes for this curve.
            using var key = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = privateKey });
            var publicKey = key.ExportParameters(false).Q;
            Assert.Equal(certificate, publicKey.X.Concat(publicKey.Y).ToArray());
        }
    }
}
