/*
 * Implements a generic data provider over one MongoDB collection, which is looked up by the
 * document name through the context's database. The configuration constructor registers the BSON
 * model first, then creates or updates the requested indexes, replacing any index whose options
 * conflict. Inserts turn duplicate-key write errors into ProviderDuplicateKeyException, and the
 * batch insert retries past each duplicate so later items are still written. All filtered reads
 * share one query builder that applies the filter, then the ordering, then skip and take, and
 * returns a materialized list. Updates, replaces, deletes and counts map directly onto driver
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public class MongoDataProvider<T> : ISelectableDataProvider<T> where T : class
    {
        /// <summary>
        /// Compared with MongoCommandException.CodeName to detect an existing index that has the
        /// same name but different options.
        /// </summary>
        private const string _indexOptionsConflictCodeName = "IndexOptionsConflict";
        protected IMongoDataContext Context { get; }
        protected string DocumentName { get; }

        public MongoDataProvider(IMongoDataContext context, string documentName)
        {
            Context = context;
            DocumentName = documentName;
        }

        /// <summary>
        /// Wraps the registrar in a configuration with no index specifications, so only model
        /// registration happens.
        /// </summary>
        public MongoDataProvider(IMongoDataContext context, string documentName, IBsonDataModelRegistrar modelRegistrar) :
            this(context, documentName, CreateOptionalMongoConfigurationWithRegistrar(modelRegistrar))
        {
        }

        public MongoDataProvider(IMongoDataContext context, string documentName, OptionalMongoConfiguration<T> optionalMongoConfiguration)
            : this(context, documentName)
        {
            // Registration runs before index creation, and each step is skipped when its setting
            // is null.
            optionalMongoConfiguration.ModelRegistrar?.RegisterModel();
            var indexSpecifications = optionalMongoConfiguration.IndexSpecifications;
            if (indexSpecifications != null)
            {
                CreateOrUpdateIndexes(indexSpecifications);
            }
        }

        private static OptionalMongoConfiguration<T> CreateOptionalMongoConfigurationWithRegistrar(IBsonDataModelRegistrar modelRegistrar)
        {
            return new OptionalMongoConfiguration<T>
            {
                ModelRegistrar = modelRegistrar
            };
        }

        private void CreateOrUpdateIndexes(IEnumerable<MongoIndexSpecification<T>> indexSpecifications)
        {
            // An empty sequence creates nothing. Otherwise each specification becomes a named
            // index model and is created in sequence order.
            if (!indexSpecifications.Any())
            {
                return;
            }

            foreach (var indexSpecification in indexSpecifications)
            {
                var createIndexOptions = new CreateIndexOptions<T>
                {
                    Name = indexSpecification.Name,
                    Unique = indexSpecification.Unique,
                    PartialFilterExpression = indexSpecification.PartialFilterExpression
                };
                var indexModel = new CreateIndexModel<T>(indexSpecification.KeysDefinition, createIndexOptions);
                CreateOrUpdateIndex(indexModel);
            }
        }
        
        /// <summary>
        /// Creating an index that already exists with identical options succeeds on the server, so
        /// only the options-conflict case needs handling here.
        /// </summary>
        private void CreateOrUpdateIndex(CreateIndexModel<T> createIndexModel)
        {
            try
            {
                Collection.Indexes.CreateOne(createIndexModel);
            }
            catch (MongoCommandException mongoCommandException)
            {
                // Command failures with any other code name are rethrown.
                if (IsCommandExceptionForOptionsConflict(mongoCommandException))
                {
                    // Drops the existing index by the new model's name and recreates it with the
                    // new options. If the drop or the second create fails, that exception
                    // propagates to the constructor.
                    Collection.Indexes.DropOne(createIndexModel.Options.Name);
                    Collection.Indexes.CreateOne(createIndexModel);
                }
                else
                {
                    throw;
                }
            }
        }

        //MongoDB.Driver.MongoCommandException has a property CodeName that displays the error name (IndexOptionsConflict) while the Code property returns an int which is less readable.
        private bool IsCommandExceptionForOptionsConflict(MongoCommandException mongoCommandException)
        {
            return mongoCommandException.CodeName == _indexOptionsConflictCodeName;
        }

        /// <summary>
        /// Fetched from the database on every access rather than stored in a field.
        /// </summary>
        protected IMongoCollection<T> Collection => Context.Database.GetCollection<T>(DocumentName);

        public virtual void Insert(T newItem)
        {
            try
            {
                Collection.InsertOne(newItem);
            }
            catch (MongoWriteException mongoWriteException)
            {
                // Only duplicate-key failures become ProviderDuplicateKeyException, reporting no
                // inserted items and the single new item as the duplicate. Every other write error
                // is wrapped in InvalidOperationException.
                if (mongoWriteException.WriteError.Category == ServerErrorCategory.DuplicateKey)
                {
                    throw new ProviderDuplicateKeyException<T>(mongoWriteException.Message, Enumerable.Empty<T>(), Enumerable.Repeat(newItem, 1));
                }

                throw new InvalidOperationException(mongoWriteException.Message, mongoWriteException);
            }
        }

        /// <summary>
        /// Inserts items in order, skips each duplicate and keeps going. If any duplicates were
        /// seen, it throws once at the end, reporting both what was inserted and what was rejected.
        /// </summary>
        public virtual void Insert(IEnumerable<T> newItems)
        {
            var toInsert = new List<T>(newItems);
            var successfullyInserted = new List<T>();
            var duplicates = new List<T>();

            while (toInsert.Any())
            {
                try
                {
                    // An ordered insert stops at the first failing document, so every item before
                    // the reported index is known to be written and none after it.
                    Collection.InsertMany(toInsert, new InsertManyOptions
                    {
                        IsOrdered = true
                    });

                    successfullyInserted.AddRange(toInsert);
                    // Emptying the list ends the loop.
                    toInsert.RemoveAll(_ => true);
                }
                catch (MongoBulkWriteException mongoBulkWriteException)
                {
                    var duplicateKeyWriteError = mongoBulkWriteException.WriteErrors
                                                                        .FirstOrDefault(t => t.Category == ServerErrorCategory.DuplicateKey);
                    if (duplicateKeyWriteError != null)
                    {
                        // Example: with toInsert [a, b, c, d] and a duplicate key at index 1, a is
                        // recorded as inserted and b as a duplicate. The first two items are then
                        // removed, and the loop retries with [c, d].
                        var duplicate = toInsert.ElementAt(duplicateKeyWriteError.Index);
                        duplicates.Add(duplicate);

                        var inserted = toInsert.Take(duplicateKeyWriteError.Index);
                        successfullyInserted.AddRange(inserted);

                        toInsert.RemoveRange(0, duplicateKeyWriteError.Index + 1);
                    }
                    else
                    {
                        // A bulk failure without a duplicate-key error ends the whole call. Items
                        // inserted in earlier passes remain written.
                        throw new InvalidOperationException(mongoBulkWriteException.Message, mongoBulkWriteException);
                    }
                }
            }

            // Throws only after every item has been attempted, so all duplicates are reported
            // together.
            if (duplicates.Any())
            {
                throw new ProviderDuplicateKeyException<T>("Multiple entries failed to be created because the unique keys already exist", successfullyInserted, duplicates);
            }
        }

        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public virtual IEnumerable<T> Get(Expression<Func<T, bool>> match)
        {
            // The Get overloads differ only in whether they pass on ordering and pagination. Each
            // one rejects a null for any argument it takes.
            if (match == null)
            {
                throw new ArgumentNullException(nameof(match));
            }

            return GetWorker(match, null, null);
        }

        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public virtual IEnumerable<T> Get(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy)
        {
            if (match == null)
            {
                throw new ArgumentNullException(nameof(match));
            }

            if (orderBy == null)
            {
                throw new ArgumentNullException(nameof(orderBy));
            }

            return GetWorker(match, orderBy, null);
        }

        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public virtual IEnumerable<T> Get(Expression<Func<T, bool>> match, PaginationQuery pagination)
        {
            if (match == null)
            {
                throw new ArgumentNullException(nameof(match));
            }

            if (pagination == null)
            {
                throw new ArgumentNullException(nameof(pagination));
            }

            return GetWorker(match, null, pagination);
        }

        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public virtual IEnumerable<T> Get(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy, PaginationQuery pagination)
        {
            if (match == null)
            {
                throw new ArgumentNullException(nameof(match));
            }

            if (orderBy == null)
            {
                throw new ArgumentNullException(nameof(orderBy));
            }

            if (pagination == null)
            {
                throw new ArgumentNullException(nameof(pagination));
            }
            return GetWorker(match, orderBy, pagination);
        }

        private IQueryable<T> GetWorkerImpl(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy, PaginationQuery pagination)
        {
            // Starts from the driver's LINQ provider, so the filter, sort, skip and take are
            // translated into one server query when the result is enumerated.
            var result = Collection.AsQueryable()
                                   .Where(match);

            if (orderBy != null)
            {
                // Ordering is applied before skip and take, so pages follow the requested order.
                result = orderBy.OrderDescending ? result.OrderByDescending(orderBy.OrderBy) : result.OrderBy(orderBy.OrderBy);
            }

            if (pagination != null)
            {
                // Negative Skip values are clamped to zero.
                var skip = Math.Max(0, pagination.Skip);
                result = result.Skip(skip);

                // A Take of -1 or lower means no limit; a Take of 0 returns no documents without
                // asking MongoDB, which refuses a limit of 0.
                if (pagination.Take == 0)
                {
                    return Enumerable.Empty<T>().AsQueryable();
                }

                // Only a Take above PaginationQuery.DefaultTake adds a limit. Any other nonzero
                // Take returns all remaining matches.
                if (pagination.Take > PaginationQuery.DefaultTake)
                {
                    result = result.Take(pagination.Take);
                }
            }

            return result;
        }

        private IEnumerable<T> GetWorker(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy, PaginationQuery pagination)
        {
            // ToList runs the query immediately, so callers receive a complete list and query
            // errors surface here rather than during later enumeration.
            return GetWorkerImpl(match, orderBy, pagination).ToList();
        }

        private IEnumerable<TResult> SelectableGetWorker<TResult>(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy, PaginationQuery pagination, Expression<Func<T, TResult>> selector)
        {
            // The selector is added to the same query before ToList, so the projection is
            // translated together with the filter.
            return GetWorkerImpl(match, orderBy, pagination)
                .Select(selector)
                .ToList();
        }

        public virtual IEnumerable<T> GetAll()
        {
            // The empty filter matches every document. Unlike the filtered reads, this applies no
            // ordering or paging.
            var filter = Builders<T>.Filter.Empty;
            return Collection.Find(filter).ToList();
        }

        public virtual long Delete(Expression<Func<T, bool>> match)
        {
            // Removes every matching document and returns how many were deleted.
            return Collection.DeleteMany(match).DeletedCount;
        }

        public virtual long Count(Expression<Func<T, bool>> match)
        {
            return Collection.CountDocuments(match);
        }

        public virtual long CountAll()
        {
            var filter = Builders<T>.Filter.Empty;
            return Collection.CountDocuments(filter);
        }

        /// <summary>
        /// Creates the index directly, without the drop-and-recreate handling used by the
        /// constructor, so an existing index with conflicting options makes CreateOne throw.
        /// </summary>
        protected void CreateIndex(MongoIndexSpecification<T> index)
        {
            var indexModel = new CreateIndexModel<T>(index.KeysDefinition,
                                                     new CreateIndexOptions<T>()
                                                     {
                                                         Name = index.Name,
                                                         Unique = index.Unique,
                                                         PartialFilterExpression = index.PartialFilterExpression
                                                     });
            Collection.Indexes.CreateOne(indexModel);
        }

        public virtual long Update(Expression<Func<T, bool>> match, Changes<T> changes)
        {
            if (match == null)
            {
                throw new ArgumentNullException(nameof(match));
            }

            // Changes with no entries are rejected before any database call.
            if (!changes.Any())
            {
                throw new ArgumentNullException(nameof(changes));
            }

            var mongoUpdates = changes.AsMongoUpdateDefinition();
            // Applies the update to every match and returns ModifiedCount, which leaves out
            // matched documents whose values were already the same.
            return Collection.UpdateMany(match, mongoUpdates).ModifiedCount;
        }

        public virtual long Replace(Expression<Func<T, bool>> match, T newItem)
        {
            if (match == null)
            {
                throw new ArgumentNullException(nameof(match));
            }

            if (newItem == null)
            {
                throw new ArgumentNullException(nameof(newItem));
            }

            var mongoFilter = Builders<T>.Filter.Where(match);
            // ReplaceOne replaces only the first matching document. ModifiedCount is 0 when
            // nothing matched or when the replacement was identical to the stored document.
            return Collection.ReplaceOne(mongoFilter, newItem).ModifiedCount;
        }

        public IEnumerable<TResult> Get<TResult>(Expression<Func<T, bool>> match, Expression<Func<T, TResult>> selector)
        {
            return SelectableGetWorker(match, null, null, selector);
        }

        public IEnumerable<TResult> Get<TResult>(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy, Expression<Func<T, TResult>> selector)
        {
            return SelectableGetWorker(match, orderBy, null, selector);
        }

        public IEnumerable<TResult> Get<TResult>(Expression<Func<T, bool>> match, PaginationQuery pagination, Expression<Func<T, TResult>> selector)
        {
            return SelectableGetWorker(match, null, pagination, selector);
        }

        public IEnumerable<TResult> Get<TResult>(Expression<Func<T, bool>> match, OrderByQuery<T> orderBy, PaginationQuery pagination, Expression<Func<T, TResult>> selector)
        {
            return SelectableGetWorker(match, orderBy, pagination, selector);
        }

        public IEnumerable<TResult> GetAll<TResult>(Expression<Func<T, TResult>> selector)
        {
            // Projects the whole collection with no filter, ordering or paging.
            return Collection.AsQueryable()
                 .Select(selector)
                 .ToList();
        }

        /// <summary>
        /// Returns a deferred, non-generic queryable, so nothing runs until a caller enumerates it.
        /// </summary>
        public IQueryable AsQueryable() => Collection.AsQueryable();
    }
}
