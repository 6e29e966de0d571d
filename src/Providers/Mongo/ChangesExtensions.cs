using System.Collections.Generic;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;


namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{

    /// <summary>
    /// Extensions related to the <see cref="Changes{TEntry}"/> type of Data Store
    /// </summary>
    public static class ChangesExtensions
    {
        /// <summary>
        /// Returns the MongoDB update definition for a Data Store <see cref="Changes{TEntry}"/> object
        /// </summary>
        /// <typeparam name="TEntry">Type of the data provided by the data store repository</typeparam>
        /// <param name="changes">The Data Store <see cref="Changes{TEntry}"/> entry to be converted to Mongo format</param>
        public static UpdateDefinition<TEntry> AsMongoUpdateDefinition<TEntry>(this Changes<TEntry> changes)
        {
            // An empty Changes yields a Combine over an empty list, so the update sets no field.
            var updateDefinitions = new List<UpdateDefinition<TEntry>>();
            foreach (var change in changes)
            {
                // Each change becomes one $set on its property; the changes are taken in the order
                // the Changes object enumerates them.
                updateDefinitions.Add(Builders<TEntry>.Update.Set(change.PropertyExpression, change.Value));
            }

            // All sets are merged into one update definition so they are applied by a single
            // update command.
            return Builders<TEntry>.Update.Combine(updateDefinitions);
        }
    }
}
