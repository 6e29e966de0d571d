namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    /// <summary>
    /// BSON Data Model Registrar.
    /// </summary>
    public interface IBsonDataModelRegistrar
    {
        /// <summary>
        /// Registers the Model using BSON.
        /// </summary>
        void RegisterModel();
    }
}
