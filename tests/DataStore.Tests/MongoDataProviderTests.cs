using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoStandIn;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Expressions;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using Xunit;

namespace NationalInstruments.Skyline.DataStore.Tests
{
    public class Widget
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Size { get; set; }
        public double Weight { get; set; }
        public DateTime Made { get; set; }
        public string Color { get; set; }
    }

    public sealed class MongoStandInFixture : IDisposable
    {
        /// <summary>
        /// Start(0) lets the system choose a free port, which Port reads back for the connection
        /// strings.
        /// </summary>
        public WireServer Server { get; } = WireServer.Start(0);

        /// <summary>
        /// Each call names a new database, so contexts from different tests never share documents;
        /// server selection gives up after five seconds instead of the driver's default thirty.
        /// </summary>
        public MongoDataContext NewContext() =>
            new MongoDataContext(new ConnectionSettings($"mongodb://127.0.0.1:{Server.Port}/?serverSelectionTimeoutMS=5000", "db" + Guid.NewGuid().ToString("N")));

        public void Dispose() => Server.Dispose();
    }

    public class MongoDataProviderTests : IClassFixture<MongoStandInFixture>
    {
        private readonly MongoDataContext _context;
        private readonly MongoDataProvider<Widget> _provider;

        /// <summary>
        /// xUnit builds this class once per test, so every test gets its own context and database
        /// while sharing the fixture's server.
        /// </summary>
        public MongoDataProviderTests(MongoStandInFixture fixture)
        {
            _context = fixture.NewContext();
            _provider = new MongoDataProvider<Widget>(_context, "widgets");
        }

        /// <summary>
        /// The same collection the provider uses, read directly through the driver.
        /// </summary>
        private IMongoCollection<Widget> Widgets => _context.Database.GetCollection<Widget>("widgets");

        /// <summary>
        /// Made is midnight UTC on the given day of the month, so day alone orders the widgets by
        /// date.
        /// </summary>
        private static Widget W(string id, string name, int size, double weight = 0, int day = 1, string color = null) =>
            new Widget { Id = id, Name = name, Size = size, Weight = weight, Made = new DateTime(2024, 1, day, 0, 0, 0, DateTimeKind.Utc), Color = color };

        private static string[] Ids(IEnumerable<Widget> widgets) => widgets.Select(w => w.Id).ToArray();

        /// <summary>
        /// Seed data as id: size, weight, day, color. 1: 5, 1.5, 3, red; 2: 3, 2.5, 1, none; 3: 8,
        /// 1.5, 2, blue; 4: 1, 0.5, 3, none; 5: 9, 3.0, 2, red. Widgets 1 and 3 are bolts, 2 and 5
        /// are nuts, and 4 is a gear.
        /// </summary>
        private void InsertFive() => _provider.Insert(new[]
        {
            W("1", "bolt", 5, 1.5, 3, "red"), W("2", "nut", 3, 2.5, 1, null), W("3", "bolt", 8, 1.5, 2, "blue"),
            W("4", "gear", 1, 0.5, 3, null), W("5", "nut", 9, 3.0, 2, "red"),
        });

        [Fact]
        public void Insert_DuplicatesAreReportedAndTheBatchGoesOn()
        {
            var first = W("a", "x", 1);
            _provider.Insert(first);
            // A single insert of a stored Id throws, with that item as the only duplicate.
            var single = Assert.Throws<ProviderDuplicateKeyException<Widget>>(() => _provider.Insert(W("a", "y", 2)));
            Assert.Equal(new[] { "a" }, Ids(single.DuplicateItems));

            // Of b, a, c, b, d, a clashes with the stored a and the second b clashes with the
            // first; the rest are still inserted, giving 4 widgets including a.
            var batch = Assert.Throws<ProviderDuplicateKeyException<Widget>>(() => _provider.Insert(new[] { W("b", "x", 1), W("a", "x", 1), W("c", "x", 1), W("b", "x", 1), W("d", "x", 1) }));

            Assert.Equal(new[] { "b", "c", "d" }, Ids(batch.ProcessedItems));
            Assert.Equal(new[] { "a", "b" }, Ids(batch.DuplicateItems));
            Assert.Equal(4, _provider.CountAll());
        }

        [Fact]
        public void Update_Replace_AndDelete_ReturnTheirCounts()
        {
            InsertFive();

            // Widgets 1 and 3 are the bolts, so 2 are updated; the Get then confirms that both
            // members were set.
            Assert.Equal(2, _provider.Update(w => w.Name == "bolt", new Changes<Widget>().Add(w => w.Size, 7).Add(w => w.Color, "green")));
            Assert.Equal(new[] { "1", "3" }, Ids(_provider.Get(w => w.Color == "green" && w.Size == 7)));
            Assert.Equal(1, _provider.Replace(w => w.Id == "2", W("2", "washer", 4)));
            Assert.Equal("washer", _provider.Get(w => w.Id == "2").Single().Name);
            // A replace that matches nothing returns 0 and inserts nothing; the final count of 3
            // would be 4 otherwise.
            Assert.Equal(0, _provider.Replace(w => w.Id == "9", W("9", "none", 0)));
            // Deleting the bolts removes 1 and 3, a repeat finds none, and 2, 4 and 5 remain.
            Assert.Equal(2, _provider.Delete(w => w.Name == "bolt"));
            Assert.Equal(0, _provider.Delete(w => w.Name == "bolt"));
            Assert.Equal(3, _provider.CountAll());
        }

        [Fact]
        public void Get_FiltersSortsAndPages()
        {
            InsertFive();

            Assert.Equal(new[] { "1", "3" }, Ids(_provider.Get(w => w.Name == "bolt")));
            // By size ascending: 4 (1), 2 (3), 1 (5), 3 (8), 5 (9).
            Assert.Equal(new[] { "4", "2", "1", "3", "5" }, Ids(_provider.Get(w => w.Size > 0, new OrderByQuery<Widget>(w => w.Size))));
            // With no order, the test expects insertion order, so skipping 2 and taking 2 gives
            // widgets 3 and 4.
            Assert.Equal(new[] { "3", "4" }, Ids(_provider.Get(w => w.Size > 0, new PaginationQuery(2, 2))));
            // Size below 9 leaves out widget 5; by size descending the first two are 3 (8) and 1
            // (5).
            Assert.Equal(new[] { "3", "1" }, Ids(_provider.Get(w => w.Size < 9, new OrderByQuery<Widget>(w => w.Size, true), new PaginationQuery(0, 2))));
            // A page size of 0 must return nothing, even though a Mongo limit of 0 means no limit.
            Assert.Empty(_provider.Get(w => w.Size > 0, new PaginationQuery(0, 0)));
            Assert.Equal(5, _provider.GetAll().Count());
            Assert.Equal(2, _provider.Count(w => w.Name == "nut"));
            Assert.Equal(5, _provider.CountAll());
        }

        [Fact]
        public void SelectableGet_Projects()
        {
            InsertFive();

            // Sizes 3 and 9 are widgets 2 and 5, both nuts.
            Assert.Equal(new[] { "nut", "nut" }, _provider.Get(w => w.Size == 3 || w.Size == 9, w => w.Name));
            Assert.Equal(new[] { 9, 8 }, _provider.Get(w => w.Size > 5, new OrderByQuery<Widget>(w => w.Size, true), w => w.Size));
            // Widgets 2 and 4 have no color; a page of one holds widget 2.
            Assert.Equal(new[] { "2" }, _provider.Get(w => w.Color == null, new PaginationQuery(0, 1), w => w.Id));
            // Ordered by size, the first widget is 4, the gear.
            Assert.Equal(new[] { "gear" }, _provider.Get(w => true, new OrderByQuery<Widget>(w => w.Size), new PaginationQuery(0, 1), w => w.Name));
            // The anonymous projection keeps both members; in insertion order, weight plus size is
            // 1.5+5, 2.5+3, 1.5+8, 0.5+1 and 3+9.
            Assert.Equal(new[] { 6.5, 5.5, 9.5, 1.5, 12.0 }, _provider.GetAll(w => new { w.Weight, w.Size }).Select(p => p.Weight + p.Size));
        }

        [Fact]
        public void AsQueryable_WithStringFilterAndProjection_AppliesPolicyChecks()
        {
            InsertFive();
            // Name may be read by resources 1 to 3 and Id by all five; no resource is granted
            // Size, and each widget's Id is the resource that is checked.
            var rights = new ResourcesByMemberAccessRights<Widget>();
            rights.SetResourcesThatCanAccessMember(w => w.Name, new[] { "1", "2", "3" });
            rights.SetResourcesThatCanAccessMember(w => w.Id, new[] { "1", "2", "3", "4", "5" });

            // Widgets 2 and 5 are nuts and 4 has size 1, but only 2 is expected: 5 may not read
            // Name, and no resource is granted Size.
            var filtered = DynamicQueryableExtensions.Where<Widget>(_provider.AsQueryable(), "Name == \"nut\" || Size == 1",
                lambda => QueryFilterPolicyChecksInserter.InsertPolicyChecksInFilter(lambda, rights, w => w.Id));
            // The projection keeps every row but shows Name empty for widgets 4 and 5, which may
            // not read it.
            var projected = DynamicQueryableExtensions.Select(_provider.AsQueryable(), "new (Id, Name)",
                lambda => QueryProjectionPolicyChecksInserter.InsertPolicyChecksInProjection(lambda, rights, w => w.Id));

            Assert.Equal(new[] { "2" }, Ids(((IEnumerable)filtered).Cast<Widget>()));
            Assert.Equal(
                new[] { "{ Id = 1, Name = bolt }", "{ Id = 2, Name = nut }", "{ Id = 3, Name = bolt }", "{ Id = 4, Name =  }", "{ Id = 5, Name =  }" },
                ((IEnumerable)projected).Cast<object>().Select(row => row.ToString()));
        }

        /// <summary>
        /// Counts RegisterModel calls so the test can see that the provider registers the model
        /// once.
        /// </summary>
        private sealed class Registrar : IBsonDataModelRegistrar
        {
            public int Calls { get; private set; }

            public void RegisterModel() => Calls++;
        }

        /// <summary>
        /// Builds a new provider over the same collection with one index; the index is set up when
        /// the provider is built, so a conflicting index makes this call throw.
        /// </summary>
        private MongoDataProvider<Widget> WithIndex(MongoIndexSpecification<Widget> index, IBsonDataModelRegistrar registrar = null) =>
            new MongoDataProvider<Widget>(_context, "widgets", new OptionalMongoConfiguration<Widget>(registrar, new[] { index }));

        /// <summary>
        /// An ascending index on Name called by_name, unique or not, with an optional partial
        /// filter.
        /// </summary>
        private static MongoIndexSpecification<Widget> ByName(bool unique, FilterDefinition<Widget> partial = null) =>
            new MongoIndexSpecification<Widget>(Builders<Widget>.IndexKeys.Ascending(w => w.Name), "by_name", unique, partial);

        [Fact]
        public void IndexFromBuilder_RegistersTheModelAndRejectsDuplicates()
        {
            // A unique index called by_name_size on Name ascending and Size descending.
            var builder = new IndexSpecification<Widget>.Builder()
                .WithName("by_name_size").WithUnique(true)
                .AddKeySelector(new IndexKeySelector<Widget>(w => w.Name))
                .ExtendSelectors(new[] { new IndexKeySelector<Widget>(w => w.Size, new IndexKeySelectorProperties(IndexKeyOrderBy.Descending)) });
            var specification = builder.Build();
            // A selector added after Build leaves the built specification with its two selectors,
            // as the count check shows.
            builder.AddKeySelector(new IndexKeySelector<Widget>(w => w.Color));
            var registrar = new Registrar();

            var provider = WithIndex(new MongoIndexSpecification<Widget>(specification), registrar);
            provider.Insert(W("1", "bolt", 5, color: "red"));

            Assert.Equal(1, registrar.Calls);
            Assert.Equal(2, specification.KeySelectors.Count());
            // The same name and size as widget 1 clash on the unique pair, while a different size
            // is accepted.
            Assert.Throws<ProviderDuplicateKeyException<Widget>>(() => provider.Insert(W("2", "bolt", 5, color: "blue")));
            provider.Insert(W("3", "bolt", 6));
            // A builder with no key selectors cannot build.
            Assert.Throws<ArgumentException>(() => new IndexSpecification<Widget>.Builder().Build());
        }

        [Fact]
        public void Index_WithOtherOptionsIsRebuilt_AndWithOtherKeysFails()
        {
            // The first provider makes by_name non-unique and stores two distinct names; the
            // second asks for the same keys as unique, and the next insert shows the index was
            // rebuilt with that option.
            WithIndex(ByName(false)).Insert(new[] { W("1", "bolt", 1), W("2", "nut", 1) });
            var provider = WithIndex(ByName(true));

            Assert.Throws<ProviderDuplicateKeyException<Widget>>(() => provider.Insert(W("3", "bolt", 1)));
            // The same name over a different key is refused by the server with
            // IndexKeySpecsConflict, thrown while the provider is being built.
            var error = Assert.Throws<MongoCommandException>(() =>
                WithIndex(new MongoIndexSpecification<Widget>(Builders<Widget>.IndexKeys.Ascending(w => w.Size), "by_name")));
            Assert.Equal("IndexKeySpecsConflict", error.CodeName);
        }

        [Fact]
        public void Index_PartialFilterLimitsTheUniqueKeys()
        {
            // Name uniqueness covers only widgets whose Size is above 5.
            var provider = WithIndex(ByName(true, Builders<Widget>.Filter.Gt(w => w.Size, 5)));

            // The bolts of size 1 and 2 fall outside the filter, so only widget 3 takes part in
            // the unique names.
            provider.Insert(new[] { W("1", "bolt", 1), W("2", "bolt", 2), W("3", "bolt", 6) });

            // Widget 4 has size 7, so it clashes with 3 and is refused, leaving 3 stored.
            Assert.Throws<ProviderDuplicateKeyException<Widget>>(() => provider.Insert(W("4", "bolt", 7)));
            Assert.Equal(3, provider.CountAll());
        }

        /// <summary>
        /// Keyset paging in pages of two: the first page has no filter, each later page is filtered
        /// by a token built from the last widget of the page before, and an empty page ends the
        /// loop.
        /// </summary>
        private List<string> PageThrough(SortDefinition<Widget> sort, Func<Widget, string> buildToken, Func<string, FilterDefinition<Widget>> decodeToken)
        {
            var ids = new List<string>();
            for (string token = null; ;)
            {
                var page = Widgets.Find(token == null ? Builders<Widget>.Filter.Empty : decodeToken(token)).Sort(sort).Limit(2).ToList();
                if (page.Count == 0)
                {
                    return ids;
                }

                ids.AddRange(page.Select(w => w.Id));
                token = buildToken(page.Last());
            }
        }

        [Fact]
        public void ContinuationTokens_PageThroughSortedDocuments()
        {
            InsertFive();
            var sort = Builders<Widget>.Sort;

            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, PageThrough(sort.Ascending(w => w.Id), w => ContinuationToken.BuildToken(w.Id), t => ContinuationToken.DecodeToken<Widget>(t, w => w.Id)));
            Assert.Equal(new[] { "5", "4", "3", "2", "1" }, PageThrough(sort.Descending(w => w.Id), w => ContinuationToken.BuildToken(w.Id), t => ContinuationToken.DecodeToken<Widget>(t, w => w.Id, true)));
            // By day descending with Id breaking ties, day 3 gives 1 and 4, day 2 gives 3 and 5,
            // and day 1 gives 2; true is passed wherever the first sort key is descending.
            Assert.Equal(new[] { "1", "4", "3", "5", "2" }, PageThrough(sort.Descending(w => w.Made).Ascending(w => w.Id), w => ContinuationToken.BuildToken(w.Made, w.Id), t => ContinuationToken.DecodeToken<Widget>(t, w => w.Made, w => w.Id, true)));
            // Weight ascending gives 4 (0.5), then 1 and 3 (1.5) by Id, then 2 (2.5) and 5 (3.0).
            Assert.Equal(new[] { "4", "1", "3", "2", "5" }, PageThrough(sort.Ascending(w => w.Weight).Ascending(w => w.Id), w => ContinuationToken.BuildToken(w.Weight, w.Id), t => ContinuationToken.DecodeToken<Widget>(t, w => w.Weight, w => w.Id)));
            // Widgets with no color sort first when ascending and last when descending; in both
            // runs a page ends on a widget with no color, so the token must carry and compare a
            // null.
            Assert.Equal(new[] { "2", "4", "3", "1", "5" }, PageThrough(sort.Ascending(w => w.Color).Ascending(w => w.Id), w => ContinuationToken.BuildToken(w.Color, w.Id), t => ContinuationToken.DecodeToken<Widget>(t, w => w.Color, w => w.Id)));
            Assert.Equal(new[] { "1", "5", "3", "2", "4" }, PageThrough(sort.Descending(w => w.Color).Ascending(w => w.Id), w => ContinuationToken.BuildToken(w.Color, w.Id), t => ContinuationToken.DecodeToken<Widget>(t, w => w.Color, w => w.Id, true)));
            // A token that holds a single value cannot be decoded against two selectors.
            Assert.Throws<ArgumentException>(() => ContinuationToken.DecodeToken<Widget>(ContinuationToken.BuildToken("noseparator"), w => w.Made, w => w.Id));
        }

        [Fact]
        public void MongoHelper_BuildsSortAndIdFilters_AndRejectsAMalformedId()
        {
            // Raw BsonDocuments with ObjectId keys in a separate collection; rank records each
            // document's insertion position.
            var documents = _context.Database.GetCollection<BsonDocument>("raw");
            var ids = Enumerable.Range(0, 3).Select(_ => ObjectId.GenerateNewId()).ToList();
            documents.InsertMany(ids.Select((id, i) => new BsonDocument { { "_id", id }, { "rank", i } }));

            var found = documents.Find(MongoHelper.BuildMongoDbIdsFilter<BsonDocument>(new List<string> { ids[0].ToString(), ids[2].ToString() }))
                .Sort(MongoHelper.BuildMongoDbSortDefinition<BsonDocument>("rank", true)).ToList();

            // Ids 0 and 2 are selected and true sorts rank descending, giving 2 then 0; an empty
            // field name produces no sort.
            Assert.Equal(new[] { 2, 0 }, found.Select(d => d["rank"].AsInt32));
            Assert.Null(MongoHelper.BuildMongoDbSortDefinition<BsonDocument>(string.Empty, false));
            // The exception carries the string that failed to parse as an ObjectId.
            var error = Assert.Throws<InvalidObjectIdException>(() => MongoHelper.BuildMongoDbIdsFilter<Widget>(new List<string> { ids[0].ToString(), "bad-id" }));
            Assert.Equal("bad-id", error.ObjectId);
        }

        [Fact]
        public void UpdateOperations_RunInABulkWrite_WithAndWithoutUpsert()
        {
            InsertFive();
            var filter = Builders<Widget>.Filter;
            var update = Builders<Widget>.Update.Set(w => w.Name, "renamed");
            // Id 1 exists; 8 does not and is not upserted; 9 does not and is upserted.
            var operations = new[]
            {
                new MongoUpdateOperation<Widget>(filter.Eq(w => w.Id, "1"), update),
                new MongoUpdateOperation<Widget>(filter.Eq(w => w.Id, "8"), update),
                new MongoUpdateOperation<Widget>(filter.Eq(w => w.Id, "9"), update, true),
            };

            var result = Widgets.BulkWrite(operations.Select(o => o.ToUpdateOneModel()));

            // One upsert for 9 and one modification for 1; the upserted document takes the Name
            // set by the update.
            Assert.Equal((1, 1L), (result.Upserts.Count, result.ModifiedCount));
            Assert.Equal(new[] { "1", "9" }, Ids(_provider.Get(w => w.Name == "renamed")));
        }
    }
}
