// A stand-in for a MongoDB server, for tests and the example; not a MongoDB server.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoStandIn
{
    /// <summary>
    /// Evaluates query filters, sorts, aggregation stages and expressions over BSON documents.
    /// </summary>
    public static class Query
    {
        /// <summary>
        /// Runs a find command's filter, sort, skip and limit.
        /// </summary>
        /// <param name="documents">The collection's documents.</param>
        /// <param name="command">The find command.</param>
        /// <returns>The documents found.</returns>
        public static IEnumerable<BsonDocument> Find(IEnumerable<BsonDocument> documents, BsonDocument command)
        {
            var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            var result = Sort(documents.Where(document => Matches(document, filter)), command.GetValue("sort", new BsonDocument()).AsBsonDocument);
            result = result.Skip(command.GetValue("skip", 0).ToInt32());
            var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
            return limit > 0 ? result.Take(limit) : result;
        }

        /// <summary>
        /// Runs an aggregation pipeline of $match, $sort, $skip, $limit, $project and $group stages.
        /// </summary>
        /// <param name="documents">The collection's documents.</param>
        /// <param name="pipeline">The pipeline's stages.</param>
        /// <returns>The documents the pipeline gives.</returns>
        public static IEnumerable<BsonDocument> Aggregate(IEnumerable<BsonDocument> documents, BsonArray pipeline)
        {
            foreach (BsonDocument stage in pipeline)
            {
                var argument = stage.GetElement(0).Value;
                switch (stage.GetElement(0).Name)
                {
                    case "$match":
                        documents = documents.Where(document => Matches(document, argument.AsBsonDocument));
                        break;
                    case "$sort":
                        documents = Sort(documents, argument.AsBsonDocument);
                        break;
                    case "$skip":
                        documents = documents.Skip(argument.ToInt32());
                        break;
                    case "$limit":
                        documents = documents.Take(argument.ToInt32());
                        break;
                    case "$project":
                        documents = documents.Select(document => Project(document, argument.AsBsonDocument));
                        break;
                    case "$group":
                        documents = Group(documents, argument.AsBsonDocument);
                        break;
                    default:
                        throw new CommandException(40324, "Location40324", $"Unrecognized pipeline stage name: '{stage.GetElement(0).Name}'");
                }
            }

            return documents.ToList();
        }

        /// <summary>
        /// Tells whether a document matches a query filter.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <param name="filter">The query filter.</param>
        /// <returns>True when the document matches.</returns>
        public static bool Matches(BsonDocument document, BsonDocument filter)
        {
            foreach (var element in filter)
            {
                var matches = element.Name switch
                {
                    "$and" => element.Value.AsBsonArray.All(part => Matches(document, part.AsBsonDocument)),
                    "$or" => element.Value.AsBsonArray.Any(part => Matches(document, part.AsBsonDocument)),
                    _ => MatchesField(Lookup(document, element.Name), element.Value),
                };
                if (!matches)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsOperatorDocument(BsonValue value)
        {
            return value is BsonDocument document && document.ElementCount > 0
                && document.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal);
        }

        private static bool MatchesField(BsonValue value, BsonValue condition)
        {
            if (!IsOperatorDocument(condition))
            {
                return EqualsAny(value, condition);
            }

            foreach (var element in condition.AsBsonDocument)
            {
                var argument = element.Value;
                var matches = element.Name switch
                {
                    "$eq" => EqualsAny(value, argument),
                    "$ne" => !EqualsAny(value, argument),
                    "$in" => argument.AsBsonArray.Any(item => EqualsAny(value, item)),
                    "$nin" => !argument.AsBsonArray.Any(item => EqualsAny(value, item)),
                    "$exists" => (value != null) == argument.ToBoolean(),
                    "$gt" => CompareAny(value, argument, order => order > 0),
                    "$gte" => CompareAny(value, argument, order => order >= 0),
                    "$lt" => CompareAny(value, argument, order => order < 0),
                    "$lte" => CompareAny(value, argument, order => order <= 0),
                    _ => throw new CommandException(2, "BadValue", $"unknown operator: {element.Name}"),
                };
                if (!matches)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Equality as a query tests it: a missing field equals null, and an array field matches
        /// when it or one of its items is equal.
        /// </summary>
        private static bool EqualsAny(BsonValue value, BsonValue argument)
        {
            return CompareAny(value ?? BsonNull.Value, argument, order => order == 0);
        }

        /// <summary>
        /// Compares only values of the same kind (numbers with numbers, strings with strings, null
        /// with null or a missing field), as MongoDB does; an array field is tested whole and by
        /// item.
        /// </summary>
        private static bool CompareAny(BsonValue value, BsonValue argument, Func<int, bool> test)
        {
            value = value ?? BsonNull.Value;
            bool Test(BsonValue item) => Kind(item) == Kind(argument) && test(item.CompareTo(argument));
            return Test(value) || (value is BsonArray array && array.Any(Test));
        }

        private static int Kind(BsonValue value)
        {
            return value.BsonType switch
            {
                BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128 => (int)BsonType.Double,
                BsonType.Undefined => (int)BsonType.Null,
                BsonType.Symbol => (int)BsonType.String,
                _ => (int)value.BsonType,
            };
        }

        /// <summary>
        /// Reads a dotted path in a document; null when it is missing.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <param name="path">The dotted field path.</param>
        /// <returns>The value, or null.</returns>
        public static BsonValue Lookup(BsonDocument document, string path)
        {
            BsonValue value = document;
            foreach (var name in path.Split('.'))
            {
                if (!(value is BsonDocument current) || !current.TryGetValue(name, out value))
                {
                    return null;
                }
            }

            return value;
        }

        /// <summary>
        /// Sets a dotted path in a document, adding the documents on the way that are missing.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <param name="path">The dotted field path.</param>
        /// <param name="value">The value to set.</param>
        public static void Set(BsonDocument document, string path, BsonValue value)
        {
            var names = path.Split('.');
            foreach (var name in names.Take(names.Length - 1))
            {
                if (!document.TryGetValue(name, out var child) || !child.IsBsonDocument)
                {
                    child = new BsonDocument();
                    document[name] = child;
                }

                document = child.AsBsonDocument;
            }

            document[names[names.Length - 1]] = value;
        }

        /// <summary>
        /// Gives the fields that a filter sets by equality, which seed an upserted document.
        /// </summary>
        /// <param name="filter">The query filter.</param>
        /// <returns>A document of those fields.</returns>
        public static BsonDocument EqualityFields(BsonDocument filter)
        {
            var document = new BsonDocument();
            foreach (var element in filter.Where(element => !element.Name.StartsWith("$", StringComparison.Ordinal)))
            {
                if (!IsOperatorDocument(element.Value))
                {
                    Set(document, element.Name, element.Value);
                }
                else if (element.Value.AsBsonDocument.TryGetValue("$eq", out var value))
                {
                    Set(document, element.Name, value);
                }
            }

            return document;
        }

        private static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonDocument keys)
        {
            var sorted = documents.OrderBy(document => 0);
            foreach (var key in keys)
            {
                var direction = key.Value.ToInt32();
                sorted = sorted.ThenBy(document => Lookup(document, key.Name) ?? BsonNull.Value, Comparer<BsonValue>.Create((x, y) => direction * x.CompareTo(y)));
            }

            return sorted;
        }

        private static BsonDocument Project(BsonDocument document, BsonDocument specification)
        {
            bool IsFlag(BsonValue value) => value.IsBoolean || value.IsNumeric;
            var result = new BsonDocument();
            if (specification.Where(field => field.Name != "_id").All(field => IsFlag(field.Value) && !field.Value.ToBoolean()))
            {
                result.AddRange(document.Where(field => !specification.Contains(field.Name)));
                return result;
            }

            if (!specification.Contains("_id") && document.Contains("_id"))
            {
                result["_id"] = document["_id"];
            }

            foreach (var field in specification)
            {
                var value = IsFlag(field.Value) ? (field.Value.ToBoolean() ? Lookup(document, field.Name) : null) : Evaluate(field.Value, document);
                if (value != null)
                {
                    result[field.Name] = value;
                }
            }

            return result;
        }

        private static IEnumerable<BsonDocument> Group(IEnumerable<BsonDocument> documents, BsonDocument specification)
        {
            foreach (var group in documents.GroupBy(document => Evaluate(specification["_id"], document) ?? BsonNull.Value))
            {
                var result = new BsonDocument("_id", group.Key);
                foreach (var field in specification.Where(field => field.Name != "_id"))
                {
                    var accumulator = field.Value.AsBsonDocument.GetElement(0);
                    if (accumulator.Name != "$sum")
                    {
                        throw new CommandException(15952, "Location15952", $"unknown group operator '{accumulator.Name}'");
                    }

                    var values = group.Select(document => Evaluate(accumulator.Value, document)).Where(value => value != null && value.IsNumeric).ToList();
                    result[field.Name] = values.All(value => value.IsInt32 || value.IsInt64)
                        ? (BsonValue)values.Sum(value => value.ToInt64())
                        : values.Sum(value => value.ToDouble());
                }

                yield return result;
            }
        }

        /// <summary>
        /// Evaluates an aggregation expression: a field path, a literal, a document of expressions,
        /// or the operators $cond, $in and $literal. Null stands for a missing value.
        /// </summary>
        private static BsonValue Evaluate(BsonValue expression, BsonDocument document)
        {
            if (expression.IsString && expression.AsString.StartsWith("$", StringComparison.Ordinal))
            {
                return Lookup(document, expression.AsString.Substring(1));
            }

            if (expression is BsonArray array)
            {
                return new BsonArray(array.Select(item => Evaluate(item, document) ?? BsonNull.Value));
            }

            if (!(expression is BsonDocument operands))
            {
                return expression;
            }

            if (!IsOperatorDocument(operands))
            {
                var result = new BsonDocument();
                foreach (var field in operands)
                {
                    var value = Evaluate(field.Value, document);
                    if (value != null)
                    {
                        result[field.Name] = value;
                    }
                }

                return result;
            }

            var operation = operands.GetElement(0);
            var arguments = operation.Value;
            switch (operation.Name)
            {
                case "$literal":
                    return arguments;
                case "$cond":
                    var parts = arguments is BsonDocument named
                        ? new[] { named["if"], named["then"], named["else"] }
                        : arguments.AsBsonArray.ToArray();
                    var condition = Evaluate(parts[0], document);
                    var holds = condition != null && !condition.IsBsonNull && !condition.IsBsonUndefined && condition.ToBoolean();
                    return Evaluate(holds ? parts[1] : parts[2], document);
                case "$in":
                    var item = Evaluate(arguments[0], document) ?? BsonNull.Value;
                    var values = Evaluate(arguments[1], document);
                    if (!(values is BsonArray list))
                    {
                        throw new CommandException(40081, "Location40081", "$in requires an array as a second argument");
                    }

                    return list.Any(value => Kind(value) == Kind(item) && value.CompareTo(item) == 0);
                default:
                    throw new CommandException(168, "InvalidPipelineOperator", $"Unrecognized expression '{operation.Name}'");
            }
        }
    }
}
