using MongoDB.Driver;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    /// <summary>
    /// Defines a data context which can be used by a MongoDb data provider.
    /// </summary>
    public interface IMongoDataContext
    {
        /// <summary>
        /// Gets the database used by the data provider.
        /// </summary>
        IMongoDatabase Database { get; }
    }
}
