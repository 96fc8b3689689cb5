using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider;
using DORVINIX.SAT.CommunicationFramework.FapiFramework.CommHiAnalyzerProvider.Contracts;
using DORVINIX.SAT.Fitting.DeviceAccess.FapiFramework.Contracts;
using FapiAccessLayer.Abstractions;
using FapiProtocol.Core;
using FapiProtocol.Core.Contracts;
using FapiProtocol.Core.Models;
using FapiProtocol.SimulatedDevice;
using Microsoft.Extensions.DependencyInjection;
using RENBEVIA.Foundation.Locator.Basic;

namespace FapiExample
{
    // Opens, authenticates, sends and closes FAPI connections over a simulated GATT and PIP device.
    // Results go to standard output, the library's log to standard error.
    internal static class Program
    {
        private static readonly (byte Id, byte Major, byte Minor)[] DeviceServices = { (1, 2, 0), (7, 1, 3) };

        private static async Task Main()
        {
            var serviceCollection = new BasicServiceCollection();
            FapiProtocolModule.RegisterClasses(serviceCollection);
            serviceCollection.RegisterSingleton<IEcdsaCalculation, EcdsaCalculation>();
            serviceCollection.RegisterSingleton<IDiffieHellmanCalculation, DiffieHellmanCalculation>();
            serviceCollection.RegisterSingleton<IHmacCalculation, HmacCalculation>();
            serviceCollection.RegisterSingleton<ICommHiAnalyzerProviderManager, CommHiAnalyzerProviderManager>();
            serviceCollection.RegisterSingleton<IUnknownStepCallback, UnknownStepCallback>();
            var serviceProvider = serviceCollection.BuildServiceProvider();

            var communicationFactory = serviceProvider.GetRequiredService<IFapiCommunicationFactory>();
            var errorCodeParser = serviceProvider.GetRequiredService<IFapiErrorCodeParser>();

            // 128 bytes a packet: the authentication request (200 bytes) travels in two.
            var gattDevice = new SimulatedFapiDevice(DeviceLink.Gatt, 128, 3, DeviceServices);
            await RunAsync("GATT", communicationFactory.CreateGattClient(gattDevice, new byte[] { 1, 2, 3, 4 }), errorCodeParser);

            var pipDevice = new SimulatedFapiDevice(DeviceLink.Pip, 256, 3, DeviceServices);
            await RunAsync("PIP", communicationFactory.CreatePipClient(pipDevice), errorCodeParser);
        }

        private static async Task RunAsync(string link, IFapiCommunication client, IFapiErrorCodeParser errorCodeParser)
        {
            Console.WriteLine($"{link}: connection opened: {await client.OpenConnectionAsync(CancellationToken.None)}");
            foreach (var contract in client.DiscoveredFapiContracts)
            {
                Console.WriteLine($"{link}: service {contract.Id}, contract version {FapiRepository.GetContractVersion((uint)contract.Id)}");
            }

            var request = CreateRequest((1, 10, 1, 42), (1, 11, 1, 7), (1, 10, 0, 0), (1, 11, 0, 0));
            Console.WriteLine($"{link}: request sent: {await client.SendRequestAsync(request, CancellationToken.None)}");
            foreach (var data in request.Data.Values.SelectMany(d => d.Data).OfType<FapiRequestData>())
            {
                Console.WriteLine($"{link}: {BitConverter.ToString(data.RequestStream)} -> {BitConverter.ToString(data.AnswerStream)}");
            }

            if (link == "GATT")
            {
                Console.WriteLine($"{link}: transaction counter: {await client.GetTransactionCounterAsync(CancellationToken.None)}");
            }

            var unknownService = CreateRequest((9, 1, 0, 0));
            var sent = await client.SendRequestAsync(unknownService, CancellationToken.None);
            Console.WriteLine($"{link}: request to service 9 sent: {sent}, error {errorCodeParser.ToErrorCodeDescription(unknownService.GetErrorCode())}");

            Console.WriteLine($"{link}: connection closed: {await client.CloseConnectionAsync(CancellationToken.None)}");
        }

        private static FapiRequest CreateRequest(params (byte Service, byte Identifier, byte Mode, byte Value)[] commands)
        {
            var dataSet = new FapiRequestDataSet();
            dataSet.Data.AddRange(commands.Select(c => new FapiRequestData(new FapiRequestIdentity(c.Service, c.Identifier, c.Mode), c.Value)));
            var request = new FapiRequest();
            request.Data.Add(0, dataSet);
            return request;
        }

        private class UnknownStepCallback : IUnknownStepCallback
        {
        }
    }
}
