using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    /// <summary>
    /// Extensions related to the <see cref="ConnectionSettings"/> type of Data Store
    /// </summary>
    public static class ConnectionSettingsExtensions
    {
        /// <summary>
        /// Returns the MongoDB Client Settings for a <see cref="ConnectionSettings"/> object of Data Store
        /// </summary>
        /// <param name="connectionSettings">The ConnectionSettings</param>
        /// <returns>MongoClientSettings from the specified <see cref="ConnectionSettings"/></returns>
        public static MongoClientSettings AsMongoClientSettings(this ConnectionSettings connectionSettings)
        {
            // Only the connection string is used here; the Database value of the settings is
            // ignored, and a malformed string makes the driver's parser throw.
            return MongoClientSettings.FromConnectionString(connectionSettings.ConnectionString);
        }
    }
}
