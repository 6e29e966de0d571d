/*
 * Holds the settings for one MongoDB index: keys, name, uniqueness and an optional partial filter.
 * The provider turns these into CreateIndexOptions and a CreateIndexModel. The shorter
 * constructors default to a non-unique index with no partial filter. Another constructor converts
 * a store-neutral IndexSpecification by building driver keys from its key selectors.
 */
using System.Collections.Generic;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public class MongoIndexSpecification<T> where T : class
    {
        public MongoIndexSpecification(IndexKeysDefinition<T> keysDefinition,
                                       string name,
                                       bool unique,
                                       FilterDefinition<T> partialFilterExpression)
        {
            KeysDefinition = keysDefinition;
            Name = name;
            Unique = unique;
            PartialFilterExpression = partialFilterExpression;
        }

        public MongoIndexSpecification(IndexKeysDefinition<T> keysDefinition, string name, bool unique)
            : this(keysDefinition, name, unique, null)
        {
        }

        public MongoIndexSpecification(IndexKeysDefinition<T> keysDefinition, string name)
            : this(keysDefinition, name, false, null)
        {
        }

        /// <summary>
        /// A partial filter is never taken from an IndexSpecification, so an index built this way
        /// has none.
        /// </summary>
        public MongoIndexSpecification(IndexSpecification<T> indexSpecification)
                : this(CreateIndexKeysDefinitionFromKeySelectors(indexSpecification.KeySelectors),
                       indexSpecification.Name,
                       indexSpecification.IsUnique,
                       null)
        {
        }

        public IndexKeysDefinition<T> KeysDefinition { get; }
        public string Name { get; }
        public bool Unique { get; }
        public FilterDefinition<T> PartialFilterExpression { get; }

        /// <summary>
        /// Turns each selector into an ascending or descending key and combines the keys in their
        /// original order, which sets the field order of a compound index. Any order value other
        /// than Ascending yields a descending key.
        /// </summary>
        private static IndexKeysDefinition<T> CreateIndexKeysDefinitionFromKeySelectors(IEnumerable<IndexKeySelector<T>> keySelectors)
        {
            var builder = Builders<T>.IndexKeys;
            var keys = new List<IndexKeysDefinition<T>>();

            foreach (var key in keySelectors)
            {
                IndexKeysDefinition<T> definition;
                if (key.Properties.OrderBy == IndexKeyOrderBy.Ascending)
                {
                    definition = builder.Ascending(key.Selector);
                }
                else
                {
                    definition = builder.Descending(key.Selector);
                }

                keys.Add(definition);
            }

            return builder.Combine(keys);
        }
    }
}
