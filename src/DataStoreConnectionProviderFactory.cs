/*
 * Exposes a single shared MEF-exported factory whose only job is to wrap the given service
 * settings in a new Mongo connection provider on each call.
 */
using System.ComponentModel.Composition;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using NationalInstruments.Skyline.Shared.Service;

namespace NationalInstruments.Skyline.DataStore
{
    /// <summary>
    /// With the shared creation policy, every importer of the interface receives the same factory
    /// instance.
    /// </summary>
    [Export(typeof(IDataStoreConnectionProviderFactory))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class DataStoreConnectionProviderFactory : IDataStoreConnectionProviderFactory
    {
        public IDataStoreConnectionProvider CreateMongoDataStoreConnectionProvider(IServiceSettings serviceSettings)
        {
            return new MongoDataStoreConnectionProvider(serviceSettings);
        }
    }
}
