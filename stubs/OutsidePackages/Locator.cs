// Stand-in for the outside package RENBEVIA.Foundation.Locator.Basic: hands the registrations on to
// Microsoft.Extensions.DependencyInjection.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace RENBEVIA.Foundation.Locator.Basic
{
    public interface IBasicServiceCollection
    {
        void RegisterInstance<T>(T instance) where T : class;
        void RegisterSingleton<TService, TImplementation>() where TService : class where TImplementation : class, TService;
    }

    public class BasicServiceCollection : IBasicServiceCollection
    {
        private readonly ServiceCollection _services = new ServiceCollection();

        public void RegisterInstance<T>(T instance) where T : class => _services.AddSingleton(instance);

        public void RegisterSingleton<TService, TImplementation>() where TService : class where TImplementation : class, TService
            => _services.AddSingleton<TService, TImplementation>();

        public IServiceProvider BuildServiceProvider() => _services.BuildServiceProvider();
    }
}
