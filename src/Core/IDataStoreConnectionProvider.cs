namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Defines the connection settings for a data store provider using the standard Skyline Services.Config framework.
    /// </summary>
    public interface IDataStoreConnectionProvider
    {
        /// <summary>
        /// Gets the connection settings used for opening a database connection.
        /// </summary>
        /// <returns>The connection settings.</returns>
        ConnectionSettings GetDataStoreConnectionSettings();
    }
}
