namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    /// <summary>
    /// MongoDb configuration constants.
    /// </summary>
    public static class MongoConfigurationConstants
    {
        /// <summary>
        /// Services configuration key for Mongo host location.
        /// </summary>
        public const string MongoHost = "Mongo.Host";

        /// <summary>
        /// Services configuration key for Mongo port.
        /// </summary>
        public const string MongoPort = "Mongo.Port";

        /// <summary>
        /// Services configuration key for Mongo user.
        /// </summary>
        public const string MongoUser = "Mongo.User";

        /// <summary>
        /// Services configuration key for Mongo password.
        /// </summary>
        public const string MongoPassword = "Mongo.Password";

        /// <summary>
        /// Services configuration key for Mongo database.
        /// </summary>
        public const string MongoDatabase = "Mongo.Database";

        /// <summary>
        /// Services configuration key for Mongo use TLS.
        /// </summary>
        public const string MongoUseTls = "Mongo.UseTls";

        /// <summary>
        /// Services configuration key for a custom Mongo connection string. If set, all other Mongo settings are ignored.
        /// </summary>
        public const string MongoCustomConnectionString = "Mongo.CustomConnectionString";
    }
}
