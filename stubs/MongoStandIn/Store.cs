// A stand-in for a MongoDB server, for tests and the example; not a MongoDB server.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoStandIn
{
    /// <summary>
    /// Keeps databases, collections and indexes in memory and runs the commands the driver sends.
    /// </summary>
    public class Store
    {
        private readonly Dictionary<string, Collection> _collections = new Dictionary<string, Collection>();

        /// <summary>
        /// Runs one command and gives the reply document; failures answer with ok: 0.
        /// </summary>
        /// <param name="database">The database, when the command does not name it in $db.</param>
        /// <param name="command">The command document.</param>
        /// <param name="connectionId">The id of the connection it came on.</param>
        /// <returns>The reply document.</returns>
        public BsonDocument Run(string database, BsonDocument command, int connectionId)
        {
            var name = command.GetElement(0).Name;
            var target = command.GetElement(0).Value;
            database = command.GetValue("$db", database).AsString;
            lock (_collections)
            {
                try
                {
                    switch (name)
                    {
                        case "hello":
                        case "isMaster":
                        case "ismaster":
                            return Hello(connectionId);
                        case "ping":
                            return new BsonDocument("ok", 1);
                        case "insert":
                            return Insert(Get(database, target), command["documents"].AsBsonArray, command.GetValue("ordered", true).ToBoolean());
                        case "find":
                            return Cursor(database, target, Query.Find(Get(database, target).Documents, command));
                        case "aggregate":
                            return Cursor(database, target, Query.Aggregate(Get(database, target).Documents, command["pipeline"].AsBsonArray));
                        case "update":
                            return Update(Get(database, target), command["updates"].AsBsonArray, command.GetValue("ordered", true).ToBoolean());
                        case "delete":
                            return Delete(Get(database, target), command["deletes"].AsBsonArray);
                        case "createIndexes":
                            return CreateIndexes(Get(database, target), command["indexes"].AsBsonArray);
                        case "dropIndexes":
                            return DropIndex(Get(database, target), command["index"].AsString);
                        default:
                            return Error(59, "CommandNotFound", $"no such command: '{name}'");
                    }
                }
                catch (CommandException exception)
                {
                    return Error(exception.Code, exception.CodeName, exception.Message);
                }
            }
        }

        private static BsonDocument Error(int code, string codeName, string message)
        {
            return new BsonDocument { { "ok", 0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };
        }

        private static BsonDocument Hello(int connectionId)
        {
            return new BsonDocument
            {
                { "helloOk", true },
                { "ismaster", true },
                { "isWritablePrimary", true },
                { "maxBsonObjectSize", 16 * 1024 * 1024 },
                { "maxMessageSizeBytes", 48000000 },
                { "maxWriteBatchSize", 100000 },
                { "localTime", DateTime.UtcNow },
                { "connectionId", connectionId },
                { "minWireVersion", 0 },
                { "maxWireVersion", 17 },
                { "ok", 1 },
            };
        }

        private Collection Get(string database, BsonValue name)
        {
            var key = database + "." + name.AsString;
            if (!_collections.TryGetValue(key, out var collection))
            {
                collection = new Collection();
                _collections[key] = collection;
            }

            return collection;
        }

        /// <summary>
        /// Every result goes into firstBatch and the cursor id is 0, so the driver treats the
        /// cursor as exhausted and never sends getMore. A real MongoDB server caps the first batch
        /// (101 documents by default for find) and returns a nonzero cursor id while more remain.
        /// </summary>
        private static BsonDocument Cursor(string database, BsonValue collection, IEnumerable<BsonDocument> documents)
        {
            var cursor = new BsonDocument
            {
                { "firstBatch", new BsonArray(documents) },
                { "id", 0L },
                { "ns", database + "." + collection.AsString },
            };
            return new BsonDocument { { "cursor", cursor }, { "ok", 1 } };
        }

        private static BsonDocument WriteReply(int n, BsonArray writeErrors)
        {
            var reply = new BsonDocument("n", n);
            if (writeErrors.Count > 0)
            {
                reply["writeErrors"] = writeErrors;
            }

            reply["ok"] = 1;
            return reply;
        }

        private static BsonDocument WriteError(int index, CommandException exception)
        {
            return new BsonDocument { { "index", index }, { "code", exception.Code }, { "errmsg", exception.Message } };
        }

        private static BsonDocument Insert(Collection collection, BsonArray documents, bool ordered)
        {
            var inserted = 0;
            var writeErrors = new BsonArray();
            for (var index = 0; index < documents.Count; index++)
            {
                var document = documents[index].AsBsonDocument;
                if (!document.Contains("_id"))
                {
                    document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                }

                try
                {
                    collection.CheckUnique(document, null);
                    collection.Documents.Add(document);
                    inserted++;
                }
                catch (CommandException exception)
                {
                    writeErrors.Add(WriteError(index, exception));
                    if (ordered)
                    {
                        break;
                    }
                }
            }

            return WriteReply(inserted, writeErrors);
        }

        private static BsonDocument Update(Collection collection, BsonArray updates, bool ordered)
        {
            var matched = 0;
            var modified = 0;
            var upserted = new BsonArray();
            var writeErrors = new BsonArray();
            for (var index = 0; index < updates.Count; index++)
            {
                var statement = updates[index].AsBsonDocument;
                var filter = statement["q"].AsBsonDocument;
                var update = statement["u"].AsBsonDocument;
                try
                {
                    var matches = collection.Documents.Where(document => Query.Matches(document, filter)).ToList();
                    if (!statement.GetValue("multi", false).ToBoolean())
                    {
                        matches = matches.Take(1).ToList();
                    }

                    foreach (var document in matches)
                    {
                        var changed = Apply(document, update);
                        collection.CheckUnique(changed, document);
                        matched++;
                        if (!changed.Equals(document))
                        {
                            collection.Documents[collection.Documents.IndexOf(document)] = changed;
                            modified++;
                        }
                    }

                    if (matches.Count == 0 && statement.GetValue("upsert", false).ToBoolean())
                    {
                        var document = Apply(Query.EqualityFields(filter), update);
                        if (!document.Contains("_id"))
                        {
                            document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                        }

                        collection.CheckUnique(document, null);
                        collection.Documents.Add(document);
                        upserted.Add(new BsonDocument { { "index", index }, { "_id", document["_id"] } });
                    }
                }
                catch (CommandException exception)
                {
                    writeErrors.Add(WriteError(index, exception));
                    if (ordered)
                    {
                        break;
                    }
                }
            }

            var reply = WriteReply(matched + upserted.Count, writeErrors);
            reply.InsertAt(1, new BsonElement("nModified", modified));
            if (upserted.Count > 0)
            {
                reply.InsertAt(1, new BsonElement("upserted", upserted));
            }

            return reply;
        }

        /// <summary>
        /// Gives the document that an update makes of the given one: $set operators, or a whole
        /// replacement that keeps the _id.
        /// </summary>
        private static BsonDocument Apply(BsonDocument document, BsonDocument update)
        {
            var result = document.DeepClone().AsBsonDocument;
            if (update.ElementCount == 0 || !update.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal))
            {
                var replacement = update.DeepClone().AsBsonDocument;
                if (result.Contains("_id"))
                {
                    replacement.Remove("_id");
                    replacement.InsertAt(0, result.GetElement("_id"));
                }

                return replacement;
            }

            // Only $set is applied in this stub, and any other update operator such as $inc,
            // $unset or $push fails with code 9. MongoDB supports those operators.
            foreach (var element in update)
            {
                if (element.Name != "$set")
                {
                    throw new CommandException(9, "FailedToParse", $"Unknown modifier: {element.Name}");
                }

                foreach (var field in element.Value.AsBsonDocument)
                {
                    Query.Set(result, field.Name, field.Value);
                }
            }

            return result;
        }

        private static BsonDocument Delete(Collection collection, BsonArray deletes)
        {
            var deleted = 0;
            foreach (BsonDocument statement in deletes)
            {
                var filter = statement["q"].AsBsonDocument;
                var matches = collection.Documents.Where(document => Query.Matches(document, filter)).ToList();
                foreach (var document in statement["limit"].ToInt32() == 1 ? matches.Take(1) : matches)
                {
                    collection.Documents.Remove(document);
                    deleted++;
                }
            }

            return WriteReply(deleted, new BsonArray());
        }

        /// <summary>
        /// Indexes are matched by name only, so the same keys under a new name add a second index,
        /// where MongoDB answers with an options conflict. A new unique index is also added without
        /// checking the documents already stored, while MongoDB refuses to build a unique index
        /// over duplicate keys and answers with error 11000.
        /// </summary>
        private static BsonDocument CreateIndexes(Collection collection, BsonArray indexes)
        {
            var before = collection.Indexes.Count + 1;
            foreach (BsonDocument index in indexes)
            {
                var existing = collection.Indexes.FirstOrDefault(i => i["name"] == index["name"]);
                if (existing == null)
                {
                    collection.Indexes.Add(index);
                }
                else if (!existing["key"].Equals(index["key"]))
                {
                    throw new CommandException(86, "IndexKeySpecsConflict", $"An existing index has the same name as the requested index but different keys: {existing}");
                }
                else if (!Options(existing).Equals(Options(index)))
                {
                    throw new CommandException(85, "IndexOptionsConflict", $"An equivalent index already exists with the same name but different options: {existing}");
                }
            }

            return new BsonDocument { { "numIndexesBefore", before }, { "numIndexesAfter", collection.Indexes.Count + 1 }, { "ok", 1 } };
        }

        private static BsonDocument Options(BsonDocument index)
        {
            return new BsonDocument
            {
                { "unique", index.GetValue("unique", false).ToBoolean() },
                { "partialFilterExpression", index.GetValue("partialFilterExpression", BsonNull.Value) },
            };
        }

        /// <summary>
        /// Only an index name given as a string is accepted here. MongoDB's dropIndexes also takes
        /// a key pattern document, or "*" to drop every index except _id.
        /// </summary>
        private static BsonDocument DropIndex(Collection collection, string name)
        {
            var before = collection.Indexes.Count + 1;
            if (collection.Indexes.RemoveAll(index => index["name"] == name) == 0)
            {
                throw new CommandException(27, "IndexNotFound", $"index not found with name [{name}]");
            }

            return new BsonDocument { { "nIndexesWas", before }, { "ok", 1 } };
        }

        private class Collection
        {
            public List<BsonDocument> Documents { get; } = new List<BsonDocument>();

            public List<BsonDocument> Indexes { get; } = new List<BsonDocument>();

            /// <summary>
            /// Throws a duplicate key error (11000) when the document's _id, or its key of a unique
            /// index that selects it, is held by another document.
            /// </summary>
            public void CheckUnique(BsonDocument document, BsonDocument replaced)
            {
                var others = Documents.Where(other => !ReferenceEquals(other, replaced)).ToList();
                var id = new BsonDocument("key", new BsonDocument("_id", 1)).Add("name", "_id_").Add("unique", true);
                foreach (var index in Indexes.Prepend(id).Where(index => index.GetValue("unique", false).ToBoolean()))
                {
                    var partial = index.GetValue("partialFilterExpression", new BsonDocument()).AsBsonDocument;
                    var key = Key(document, index);
                    if (Query.Matches(document, partial)
                        && others.Any(other => Query.Matches(other, partial) && Key(other, index).Equals(key)))
                    {
                        throw new CommandException(11000, "DuplicateKey", $"E11000 duplicate key error index: {index["name"]} dup key: {key}");
                    }
                }
            }

            private static BsonArray Key(BsonDocument document, BsonDocument index)
            {
                return new BsonArray(index["key"].AsBsonDocument.Select(field => Query.Lookup(document, field.Name) ?? BsonNull.Value));
            }
        }
    }

    /// <summary>
    /// A command failure, answered with its code and code name.
    /// </summary>
    public class CommandException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandException"/> class.
        /// </summary>
        /// <param name="code">The MongoDB error code.</param>
        /// <param name="codeName">The MongoDB error code name.</param>
        /// <param name="message">The error message.</param>
        public CommandException(int code, string codeName, string message)
            : base(message)
        {
            Code = code;
            CodeName = codeName;
        }

        /// <summary>
        /// Gets the MongoDB error code.
        /// </summary>
        public int Code { get; }

        /// <summary>
        /// Gets the MongoDB error code name.
        /// </summary>
        public string CodeName { get; }
    }
}
