using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.Shared.Service;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Defines the interface for a datastore migrator class which will be provided by a datamodel
    /// to migrate a datastore to the current version supported by the datamodel
    /// </summary>
    public interface IDataStoreMigrator
    {
        /// <summary>
        /// Attempts to migrate the database to the current version of the data model.
        /// </summary>
        /// <param name="serviceSettings">Relevant service settings, which must include a collection with the service's connection string.</param>
        /// <returns>An error if the service could not migrate the datastore to the current version; otherwise, null.</returns>
        Error MigrateDatabase(IServiceSettings serviceSettings);
    }
}
