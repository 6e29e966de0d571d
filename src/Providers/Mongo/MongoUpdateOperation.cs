/*
 * Pairs a filter and an update definition with an upsert flag and converts them into an
 * UpdateOneModel for a driver bulk write.
 */
using MongoDB.Driver;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public class MongoUpdateOperation<T> where T : class
    {
        public MongoUpdateOperation(FilterDefinition<T> filter,
                                    UpdateDefinition<T> update,
                                    bool isUpsert)
        {
            Filter = filter;
            Update = update;
            IsUpsert = isUpsert;
        }

        public MongoUpdateOperation(FilterDefinition<T> filter, UpdateDefinition<T> update)
            : this(filter, update, false)
        {
        }

        public FilterDefinition<T> Filter { get; }
        public UpdateDefinition<T> Update { get; }

        /// <summary>
        /// Settable after construction. ToUpdateOneModel reads its current value each time it is
        /// called.
        /// </summary>
        public bool IsUpsert { get; set; }

        public UpdateOneModel<T> ToUpdateOneModel()
        {
            return new UpdateOneModel<T>(Filter, Update)
            {
                IsUpsert = IsUpsert
            };
        }
    }
}
