using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.Shared.Service;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    internal class MongoDataStoreConnectionProvider : IDataStoreConnectionProvider
    {
        private readonly IServiceSettings _serviceSettings;

        public MongoDataStoreConnectionProvider(IServiceSettings serviceSettings)
        {
            // The settings are read on each call to GetDataStoreConnectionSettings, so a later
            // change to them is picked up.
            _serviceSettings = serviceSettings;
        }

        public ConnectionSettings GetDataStoreConnectionSettings()
        {
            // Mongo Cs might contain database identifier
            var mongoConnectionString = _serviceSettings.GetSettingOrDefault("Mongo.CustomConnectionString", string.Empty);

            // Prefer interpreting a user database over its connection strings
            var database = GetDatabase(mongoConnectionString);
            return new ConnectionSettings(connectionString: mongoConnectionString, database: database);
        }

        private string GetDatabase(string mongoConnectionString)
        {
            try
            {
                var mongoDatabaseUrl = new MongoUrl(mongoConnectionString);
                // DatabaseName is null when the URL has no database path.
                return mongoDatabaseUrl.DatabaseName;
            }
            catch (MongoException)
            {
            }

            return string.Empty;
        }
    }
}
