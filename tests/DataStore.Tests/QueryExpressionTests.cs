/*
 * Tests how string and lambda query expressions over a small in-memory record set are parsed and
 * then rewritten to enforce per-member access rights. Each test builds a rights table mapping
 * record members to lists of record Ids, wraps one of the two policy-check inserters as a
 * lambda-to-lambda rewrite, and passes it to the dynamic Where or Select helpers. A record whose
 * Id is not listed for a member it uses is expected to drop out of a filter, or to show that
 * member blank in a projection. The last tests cover the parsers and the replacer that rewrites
 * dictionary Keys.Contains calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Expressions;
using Xunit;

namespace NationalInstruments.Skyline.DataStore.Tests
{
    public class Address
    {
        public string City { get; set; }
    }

    public class Record
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
        public DateTime Created { get; set; }
        public Address Address { get; set; }
        public Dictionary<string, string> Tags { get; set; }
    }

    public class QueryExpressionTests
    {
        /// <summary>
        /// Three records with distinct Ids, Ages, Cities and Tag values. Records 1 and 2 share Name
        /// "a", so rights, not the data, decide between them.
        /// </summary>
        private static readonly List<Record> Records = new List<Record>
        {
            new Record { Id = "1", Name = "a", Age = 30, Created = new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc), Address = new Address { City = "Austin" }, Tags = new Dictionary<string, string> { ["k"] = "v1" } },
            new Record { Id = "2", Name = "a", Age = 40, Created = new DateTime(2019, 1, 1, 0, 0, 0, DateTimeKind.Utc), Address = new Address { City = "Berlin" }, Tags = new Dictionary<string, string> { ["k"] = "v2" } },
            new Record { Id = "3", Name = "b", Age = 50, Created = new DateTime(2021, 1, 1, 0, 0, 0, DateTimeKind.Utc), Address = new Address { City = "Cairo" }, Tags = new Dictionary<string, string> { ["k"] = "v3" } },
        };

        /// <summary>
        /// Id and Created are left unconfigured here. Tests that read them depend on the
        /// not-configured list, which this method never sets.
        /// </summary>
        private static ResourcesByMemberAccessRights<Record> Rights()
        {
            var rights = new ResourcesByMemberAccessRights<Record>();
            rights.SetResourcesThatCanAccessMember(r => r.Name, new[] { "1", "3" });
            rights.SetResourcesThatCanAccessMember(r => r.Age, new[] { "1", "2", "3" });
            rights.SetResourcesThatCanAccessMember(r => r.Address, new[] { "1" });
            rights.SetResourcesThatCanAccessMember(r => r.Tags, new[] { "2" });
            return rights;
        }

        /// <summary>
        /// Each record's Id is the resource value looked up in the rights lists, so "1" in a list
        /// means record 1.
        /// </summary>
        private static Func<LambdaExpression, LambdaExpression> FilterChecks(ResourcesByMemberAccessRights<Record> rights) =>
            lambda => QueryFilterPolicyChecksInserter.InsertPolicyChecksInFilter(lambda, rights, r => r.Id);

        private static Func<LambdaExpression, LambdaExpression> ProjectionChecks(ResourcesByMemberAccessRights<Record> rights) =>
            lambda => QueryProjectionPolicyChecksInserter.InsertPolicyChecksInProjection(lambda, rights, r => r.Id);

        /// <summary>
        /// Takes a non-generic IQueryable because the dynamic helpers return one.
        /// </summary>
        private static List<string> Ids(System.Linq.IQueryable query) => query.Cast<Record>().Select(r => r.Id).ToList();

        [Fact]
        public void StringFilter_WithPolicyChecks_LeavesOutRecordsDeniedTheMember()
        {
            // Records 1 and 2 match on Name. Record 2 is not in the Name list, which holds 1 and
            // 3, so only record 1 is left.
            var query = DynamicQueryableExtensions.Where<Record>(Records.AsQueryable(), "Name == \"a\" && Age > 20", FilterChecks(Rights()));

            Assert.Equal(new[] { "1" }, Ids(query));

            var rights = Rights();
            rights.SetResourcesThatCanAccessMember(r => r.Tags, new[] { "2", "3" });
            // The inner lambda uses both Tags and the outer Name. Record 1 lacks Tags rights,
            // record 2 lacks Name rights, and record 3 has both and has v3 != b. So only record 3
            // passes.
            Expression<Func<Record, bool>> nested = r => r.Tags.Any(t => t.Value != r.Name);
            Assert.Equal(new[] { "3" }, Records.AsQueryable().Where((Expression<Func<Record, bool>>)FilterChecks(rights)(nested)).Select(r => r.Id));
            // DateTime.UtcNow is not a record member, so only Name and Age are checked. This gives
            // the same result as the first filter.
            Assert.Equal(new[] { "1" }, Ids(DynamicQueryableExtensions.Where<Record>(Records.AsQueryable(), "Name == \"a\" && Age < DateTime.UtcNow.Year", FilterChecks(rights))));
        }

        [Fact]
        public void StringFilter_UnconfiguredMember_FallsBackToTheNotConfiguredList()
        {
            var rights = Rights();
            // Created is in no list and the not-configured list is unset, so every record is
            // denied.
            Assert.Empty(Ids(DynamicQueryableExtensions.Where<Record>(Records.AsQueryable(), "Created > DateTime(2000, 1, 1)", FilterChecks(rights))));

            rights.SetResourcesThatCanAccessNotConfiguredMembers(new[] { "2", "3" });
            // Records 2 and 3 are now allowed the unconfigured member, and both Created values
            // pass the comparison.
            Assert.Equal(new[] { "2", "3" }, Ids(DynamicQueryableExtensions.Where<Record>(Records.AsQueryable(), "Created > DateTime(2000, 1, 1)", FilterChecks(rights))));
        }

        [Fact]
        public void StringProjection_WithPolicyChecks_BlanksDeniedMembers()
        {
            var query = DynamicQueryableExtensions.Select(Records.AsQueryable(), "new (Id, Name, Age)", ProjectionChecks(Rights()));

            var rows = query.Cast<object>().Select(row => row.ToString()).ToList();
            // Id is unconfigured, so it is blank in every row. Name is blank only for record 2,
            // and Age is allowed for all three.
            Assert.Equal(new[] { "{ Id = , Name = a, Age = 30 }", "{ Id = , Name = , Age = 40 }", "{ Id = , Name = b, Age = 50 }" }, rows);
        }

        [Fact]
        public void Projection_NestedMemberAndIndexer_FollowTheRootMembersCheck()
        {
            var query = DynamicQueryableExtensions.Select(Records.AsQueryable(), "new (Address.City as City, Tags[\"k\"] as Tag)", ProjectionChecks(Rights()));

            var rows = query.Cast<object>().Select(row => row.ToString()).ToList();
            // City follows the Address list, which holds only 1. Tag follows the Tags list, which
            // holds only 2.
            Assert.Equal(new[] { "{ City = Austin, Tag =  }", "{ City = , Tag = v2 }", "{ City = , Tag =  }" }, rows);

            query = DynamicQueryableExtensions.Select(Records.AsQueryable(), "new (Name.Trim().Length as Length, DateTime.UtcNow.Year > Age as Known)", ProjectionChecks(Rights()));
            rows = query.Cast<object>().Select(row => row.ToString()).ToList();
            // Record 2 is denied Name, and the test expects its chained Trim().Length to give 0
            // rather than throw.
            Assert.Equal(new[] { "{ Length = 1, Known = True }", "{ Length = 0, Known = True }", "{ Length = 1, Known = True }" }, rows);
        }

        [Fact]
        public void Parsers_GiveExpressionsForWhereAndSelect()
        {
            // These parsers take no rights, so nothing is filtered by policy. Record 1 passes the
            // date test, record 3 passes on Name, and record 2 fails both.
            var filter = new FilterParser<Record>().Parse("Created > \"2020-01-01T12:00:00\" || Name == \"b\"");
            var selector = new SelectorParser<Record>().Parse<string>("Name + \":\" + Age");

            Assert.Equal(new[] { "a:30", "b:50" }, Records.AsQueryable().Where(filter).Select(selector).ToList());
        }

        [Fact]
        public void FilterParser_ReadsDatesAsUtc()
        {
            var filter = new FilterParser<Record>().Parse("Created == \"2020-01-02T00:00:00\"");

            // Only record 1 matches. Its Created value was built with UTC kind, so the parsed
            // literal must compare equal to it.
            Assert.Equal(new[] { "1" }, Records.AsQueryable().Where(filter).Select(r => r.Id));
        }

        [Fact]
        public void InvalidStrings_Throw()
        {
            Assert.Throws<ArgumentException>(() => DynamicQueryableExtensions.Select(Records.AsQueryable(), string.Empty, null));
            // The comparison has no right-hand operand.
            Assert.Throws<System.Linq.Dynamic.Core.Exceptions.ParseException>(() => new FilterParser<Record>().Parse("Name =="));
        }

        [Fact]
        public void KeysContains_IsRewrittenToContainsKey_InBothForms()
        {
            Expression<Func<Dictionary<string, int>, bool>> instance = d => d.Keys.Contains("k");
            Expression<Func<Dictionary<string, int>, bool>> extension = d => Enumerable.Contains(d.Keys, "k");
            var replacer = new DictionaryKeysContainsExpressionReplacer<string, int>();

            foreach (var expression in new[] { instance, extension })
            {
                // Modify returns the whole lambda, so the body is read to find the rewritten call.
                var call = (MethodCallExpression)((LambdaExpression)replacer.Modify(expression)).Body;
                Assert.Equal("ContainsKey", call.Method.Name);
                Assert.Equal(typeof(Dictionary<string, int>), call.Method.DeclaringType);
            }
        }

        [Fact]
        public void KeysContains_WithAKeyOfAnotherType_IsLeftUnchanged()
        {
            // The key is typed object rather than string, so the call's key type differs from the
            // dictionary's key type.
            object key = "k";
            Expression<Func<Dictionary<string, int>, bool>> expression = d => d.Keys.Contains(key);

            // The test expects the very same instance back, not an equal copy.
            Assert.Same(expression, new DictionaryKeysContainsExpressionReplacer<string, int>().Modify(expression));
        }
    }
}
