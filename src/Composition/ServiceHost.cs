/*
 * Builds one dependency-injection provider on first use and hands back that same provider
 * afterward. AssembleModule registers every component as a singleton before building, so each
 * resolved type shares one instance for the life of the provider. GetProvider is the entry point.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Composition
{
   static  class ServiceHost
    {
        private static IServiceProvider _provider;
        private static readonly ServiceCollection ServiceCollection = new ServiceCollection();
       
        private static  IServiceProvider AssembleModule()
        {
            ServiceCollection.AddSingleton<LicenseClient>();
            ServiceCollection.AddSingleton<TickHubClient>();
            ServiceCollection.AddSingleton<TickPublisher>();
            ServiceCollection.AddSingleton<HistoryLoader>();
            ServiceCollection.AddSingleton<SymbolStateStore>();
            ServiceCollection.AddSingleton<LicenseFetcher>();
            ServiceCollection.AddSingleton<RecordWriter>();
            ServiceCollection.AddSingleton<HistoryClient>();
            // The factory resolves IMasterController to the registered HistoryClient singleton, so
            // both service types return the same object, not two separate instances.
            ServiceCollection.AddSingleton<IMasterController>(provider => provider.GetRequiredService<HistoryClient>());
            return ServiceCollectionContainerBuilderExtensions.BuildServiceProvider(ServiceCollection);
        }

        /// <summary>
        /// AssembleModule runs only while _provider is null; later calls return the cached provider
        /// without registering again.
        /// </summary>
        public static IServiceProvider GetProvider() => _provider ?? ( _provider=AssembleModule());
    }
}
