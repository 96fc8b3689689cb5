using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider;
using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider.Contracts;
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;
using FapiAccessLayer.Abstractions;
using FapiProtocol.Core.Contracts;
using FapiProtocol.Core.Internals;
using FapiProtocol.SimulatedDevice;
using Microsoft.Extensions.DependencyInjection;
using RENBEVIA.Foundation.Locator.Basic;
using RENBEVIA.Foundation.Logger;
using Xunit;

// The library keeps static semaphores and a static FapiRepository: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FapiProtocol.Core.Tests
{
    // Builds the provider as a caller of the library does: FapiProtocolModule, the crypto stand-ins and a callback.
    internal class FapiTestHost
    {
        /// <summary>
        /// Each entry is (id, major, minor) as the simulated devices report it in discovery.
        /// </summary>
        public static readonly (byte Id, byte Major, byte Minor)[] Services = { (1, 2, 0), (7, 1, 3) };

        public FapiTestHost(IAppCenterTracker appCenterTracker = null, IDiffieHellmanCalculation diffieHellmanCalculation = null)
        {
            var serviceCollection = new BasicServiceCollection();
            FapiProtocolModule.RegisterClasses(serviceCollection);
            serviceCollection.RegisterSingleton<IEcdsaCalculation, EcdsaCalculation>();
            serviceCollection.RegisterSingleton<IDiffieHellmanCalculation, DiffieHellmanCalculation>();
            serviceCollection.RegisterSingleton<IHmacCalculation, HmacCalculation>();
            serviceCollection.RegisterSingleton<ICommHiAnalyzerProviderManager, CommHiAnalyzerProviderManager>();
            serviceCollection.RegisterSingleton<IUnknownStepCallback, UnknownStepCallback>();
            // Registered after the defaults, because with Microsoft.Extensions.DependencyInjection
            // the last registration of a service wins when it is resolved singly.
            if (appCenterTracker != null)
            {
                serviceCollection.RegisterInstance(appCenterTracker);
            }

            if (diffieHellmanCalculation != null)
            {
                serviceCollection.RegisterInstance(diffieHellmanCalculation);
            }

            Provider = serviceCollection.BuildServiceProvider();
        }

        public IServiceProvider Provider { get; }

        private IFapiCommunicationFactory Factory => Provider.GetRequiredService<IFapiCommunicationFactory>();

        // 128 bytes a packet: an authentication request (200 bytes) travels in two.
        public static SimulatedFapiDevice GattDevice() => new SimulatedFapiDevice(DeviceLink.Gatt, 128, 3, Services);

        /// <summary>
        /// PIP frames take up to 256 bytes.
        /// </summary>
        public static SimulatedFapiDevice PipDevice() => new SimulatedFapiDevice(DeviceLink.Pip, 256, 3, Services);

        public FapiCommunicationBase Gatt(SimulatedFapiDevice device, byte id = 1) => WithShortTimeout(Factory.CreateGattClient(device, new byte[] { id, 2, 3, 4 }));

        public FapiCommunicationBase Pip(SimulatedFapiDevice device) => WithShortTimeout(Factory.CreatePipClient(device));

        /// <summary>
        /// Puts all commands into one data set under key 0, in the given order.
        /// </summary>
        public static FapiRequest Request(params (byte Service, byte Identifier, byte Mode, byte Value)[] commands)
        {
            var dataSet = new FapiRequestDataSet();
            dataSet.Data.AddRange(commands.Select(c => new FapiRequestData(new FapiRequestIdentity(c.Service, c.Identifier, c.Mode), c.Value)));
            var request = new FapiRequest();
            request.Data.Add(0, dataSet);
            return request;
        }

        /// <summary>
        /// Answers come in data set order, then command order, matching the Request order.
        /// </summary>
        public static byte[][] Answers(FapiRequest request) => request.Data.Values.SelectMany(d => d.Data).Cast<FapiRequestData>().Select(d => d.AnswerStream).ToArray();

        /// <summary>
        /// Polls every 20 ms for up to five seconds. The final assert turns a timeout into a
        /// failure rather than a hang.
        /// </summary>
        public static async Task WaitUntil(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition() && stopwatch.ElapsedMilliseconds < 5000)
            {
                await Task.Delay(20);
            }

            Assert.True(condition());
        }

        private static FapiCommunicationBase WithShortTimeout(IFapiCommunication client)
        {
            // The cast requires the factory to return a FapiCommunicationBase.
            var communication = (FapiCommunicationBase)client;
            // A 2000 ms send timeout keeps tests that wait in vain short.
            communication.SendTimeoutInMs = 2000;
            return communication;
        }

        private class UnknownStepCallback : IUnknownStepCallback
        {
        }
    }

    /// <summary>
    /// Keeps every tracked event in arrival order so tests can inspect category and properties.
    /// </summary>
    internal class RecordingAppCenterTracker : IAppCenterTracker
    {
        public List<(string Category, Dictionary<string, string> Properties)> Events { get; } = new List<(string, Dictionary<string, string>)>();

        public void TrackEvents(string category, Dictionary<string, string> properties) => Events.Add((category, properties));
    }
}
