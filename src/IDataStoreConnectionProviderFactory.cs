using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.Shared.Service;

namespace NationalInstruments.Skyline.DataStore
{
    /// <summary>
    /// Defines a class that will create the default data providers.
    /// </summary>
    public interface IDataStoreConnectionProviderFactory
    {
        /// <summary>
        /// Creates Mongo data store connection provider instance.
        /// </summary>
        /// <param name="serviceSettings">The settings to use to create the db connection.</param>
        /// <returns>A Mongo data store connection provider instance.</returns>
        IDataStoreConnectionProvider CreateMongoDataStoreConnectionProvider(IServiceSettings serviceSettings);
    }
}
