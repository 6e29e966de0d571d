/*
 * Builds driver sort and filter definitions from plain inputs. One method makes a sort on a single
 * named field, and the other makes an _id filter from a list of ObjectId strings.
 */
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public static class MongoHelper
    {
        public static SortDefinition<T> BuildMongoDbSortDefinition<T>(string orderBy, bool orderByDescending)
        {
            // Stays null when no field name is given, so callers get no sort.
            SortDefinition<T> sortDefinition = null;
            if (!string.IsNullOrEmpty(orderBy))
            {
                sortDefinition = orderByDescending
                    ? Builders<T>.Sort.Descending(orderBy)
                    : Builders<T>.Sort.Ascending(orderBy);
            }

            return sortDefinition;
        }

        public static FilterDefinition<T> BuildMongoDbIdsFilter<T>(List<string> objectIds)
        {
            if (objectIds == null || !objectIds.Any())
            {
                // A null or empty list yields an empty document, which as a filter matches every
                // document rather than none.
                return new MongoDB.Bson.BsonDocument();
            }

            List<MongoDB.Bson.BsonObjectId> instances = new List<MongoDB.Bson.BsonObjectId>();
            foreach (var id in objectIds)
            {
                try
                {
                    var objectId = MongoDB.Bson.ObjectId.Parse(id);
                    instances.Add(objectId);
                }
                catch (System.FormatException)
                {
                    // One malformed id fails the whole call and reports that id. For example, a
                    // list holding a valid id and "abc" throws on "abc".
                    throw new InvalidObjectIdException("Invalid id format.", id);
                }
            }
            
            return Builders<T>.Filter.In("_id", instances);
        }
    }
}
