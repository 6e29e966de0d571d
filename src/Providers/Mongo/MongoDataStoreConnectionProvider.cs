/*
 * Produces the Data Store connection settings for MongoDB from service settings. A custom
 * connection string wins when present; otherwise one is assembled from the host, port, database,
 * TLS and credential settings. The database name is then read back out of whichever string was
 * chosen, falling back to empty when MongoUrl cannot parse it.
 */
using System;
using System.Globalization;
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
            _serviceSettings = serviceSettings;
        }

        public ConnectionSettings GetDataStoreConnectionSettings()
        {
            // Mongo Cs might contain database identifier
            var mongoConnectionString = _serviceSettings.GetSettingOrDefault(MongoConfigurationConstants.MongoCustomConnectionString, string.Empty);
            // A missing or empty custom string falls back to the string built from the individual
            // settings.
            if (string.IsNullOrEmpty(mongoConnectionString))
            {
                mongoConnectionString = BuildConnectionString();
            }

            // Prefer interpreting a user database over its connection strings
            var database = GetDatabase(mongoConnectionString);
            return new ConnectionSettings(connectionString: mongoConnectionString, database: database);
        }

        /// <summary>
        /// Builds the connection string from the separate Mongo settings; credentials are added
        /// only when a user is set.
        /// </summary>
        private string BuildConnectionString()
        {
            // The defaults give localhost:27017 with TLS off. TLS turns on only when the setting
            // equals "true", ignoring case, so a value such as "yes" leaves it off. The port is
            // parsed with the invariant culture, so a non-numeric port setting throws
            // FormatException.
            var builder = new MongoUrlBuilder
            {
                Server = new MongoServerAddress(
                    _serviceSettings.GetSettingOrDefault(MongoConfigurationConstants.MongoHost, "localhost"),
                    int.Parse(_serviceSettings.GetSettingOrDefault(MongoConfigurationConstants.MongoPort, "27017"), CultureInfo.InvariantCulture)),
                DatabaseName = _serviceSettings.GetSettingOrDefault(MongoConfigurationConstants.MongoDatabase, null),
                UseTls = string.Equals(_serviceSettings.GetSettingOrDefault(MongoConfigurationConstants.MongoUseTls, "false"), "true", StringComparison.OrdinalIgnoreCase)
            };
            var user = _serviceSettings.GetSettingOrDefault(MongoConfigurationConstants.MongoUser, string.Empty);
            if (!string.IsNullOrEmpty(user))
            {
                builder.Username = user;
                // A missing password setting becomes an empty string rather than null.
                builder.Password = _serviceSettings.GetSettingOrDefault(MongoConfigurationConstants.MongoPassword, string.Empty);
            }

            return builder.ToString();
        }

        private string GetDatabase(string mongoConnectionString)
        {
            try
            {
                var mongoDatabaseUrl = new MongoUrl(mongoConnectionString);
                return mongoDatabaseUrl.DatabaseName;
            }
            catch (MongoException)
            {
            }

            // Reached only when MongoUrl rejects the string with a MongoException; in that case
            // the returned database name is empty.
            return string.Empty;
        }
    }
}
