/*
 * Turns Data Store connection settings into MongoDB client settings and a database name when
 * constructed. It opens the client and database lazily on the first read of Database and reuses
 * them after that.
 */
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    /// <summary>
    /// Wraps up a mongo database
    /// </summary>
    public class MongoDataContext : IMongoDataContext
    {
        private readonly MongoClientSettings _clientSettings;
        private readonly string _databaseName;
        /// <summary>
        /// Stays null until the first Database read; after that it holds the cached database.
        /// </summary>
        private IMongoDatabase _database;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionSettings"></param>
        public MongoDataContext(ConnectionSettings connectionSettings)
        {
            // The connection string is parsed here, so a malformed string fails when the context
            // is constructed rather than on first database access.
            _clientSettings = connectionSettings.AsMongoClientSettings();
            _databaseName = connectionSettings.Database;
        }

        /// <summary>
        /// The mongo database credential
        /// </summary>
        private MongoCredential Credential => _clientSettings.Credential;

        /// <summary>
        /// The database opertations can be performed on
        /// </summary>
        public IMongoDatabase Database
        {
            get
            {
                EstablishDatabaseConnectionIfNoneExists();

                return _database;
            }
        }

        private void EstablishDatabaseConnectionIfNoneExists()
        {
            if (_database != null)
            {
                return;
            }

            // Reached only while _database is null, because the check above returns early once the
            // database has been cached.
            var client = new MongoClient(_clientSettings);
            _database = client.GetDatabase(_databaseName);
        }
    }
}
