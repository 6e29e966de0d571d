/*
 * Tests the provider that stores items in a git repository, each test using a fresh repository in
 * the temp folder that Dispose deletes. Writes become commits on master, and the tests check the
 * commit count and tip message through the context's repository. Reads, counts and deletes throw
 * until the first insert has created the branch. Filters on Text, or on Id combined with another
 * member, are expected to throw NotSupportedException. Batch inserts that partly clash on Id
 * commit the new items and report both sets.
 */
using System;
using System.IO;
using System.Linq;
using LibGit2Sharp;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Git;
using Xunit;

namespace NationalInstruments.Skyline.DataStore.Tests
{
    /// <summary>
    /// CommitMessage becomes the message of the commit that stores the note, as the insert test
    /// reads back from the tip.
    /// </summary>
    public class Note : IItem
    {
        public string Id { get; set; }
        public string CommitMessage { get; set; }
        public string Text { get; set; }
        public int Stars { get; set; }
    }

    public sealed class GitDataProviderTests : IDisposable
    {
        /// <summary>
        /// A new Guid-named folder per instance; xUnit creates one instance per test, so no test
        /// sees another test's commits.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly GitDataContext _context;

        public GitDataProviderTests()
        {
            // The repository is initialised before the context opens it, so it exists but has no
            // branches yet.
            Repository.Init(_path);
            _context = new GitDataContext(_path, new RepositoryOptions { Identity = new Identity("Tester", "tester@example.com") });
        }

        public void Dispose()
        {
            // The context is disposed first to release its repository handles; attributes are then
            // reset to Normal because Directory.Delete fails on read-only files, and git object
            // files can be read-only.
            _context.Dispose();
            foreach (var file in Directory.EnumerateFiles(_path, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }

            Directory.Delete(_path, true);
        }

        /// <summary>
        /// Counts every commit reachable from the tip of master; used to show that a delete
        /// matching nothing adds no commit.
        /// </summary>
        private int CommitCount => _context.Repository.Branches["master"].Commits.Count();

        [Fact]
        public void Update_SetsChangedMembersAndStoresTheItem()
        {
            var provider = new GitDataProvider<Note>(_context);
            provider.Insert(new Note { Id = "a", Text = "old", Stars = 1 });

            // Both members set in one Changes chain are written, and the return value is the
            // number of notes updated, which is 0 for an Id that is not stored.
            var updated = provider.Update(n => n.Id == "a", new Changes<Note>().Add(n => n.Text, "new").Add(n => n.Stars, 5));

            Assert.Equal(1, updated);
            var note = provider.Get(n => n.Id == "a").Single();
            Assert.Equal(("new", 5), (note.Text, note.Stars));
            Assert.Equal(0, provider.Update(n => n.Id == "missing", new Changes<Note>().Add(n => n.Stars, 2)));
        }

        [Fact]
        public void Insert_CreatesTheBranch_AndGetReadsByIdInEveryOverload()
        {
            var provider = new GitDataProvider<Note>(_context);
            provider.Insert(new Note { Id = "a", Text = "first", CommitMessage = "add a" });

            // The first insert creates master, and its commit carries the note's CommitMessage.
            Assert.Equal("add a", _context.Repository.Branches["master"].Tip.Message);
            Assert.Equal("first", provider.Get(n => n.Id == "a").Single().Text);
            // The Id comparison is written with the constant on the left here, and every Get
            // overload is exercised with the same Id filter.
            Assert.Single(provider.Get(n => "a" == n.Id, new OrderByQuery<Note>(n => n.Text)));
            Assert.Single(provider.Get(n => n.Id == "a", new PaginationQuery(0, 1)));
            Assert.Single(provider.Get(n => n.Id == "a", new OrderByQuery<Note>(n => n.Text), new PaginationQuery()));
            Assert.Empty(provider.Get(n => n.Id == "b"));
        }

        [Fact]
        public void InsertBatch_WithStringSerializer_GetAllAndAsQueryableRestoreIds()
        {
            // StringItem with StringSerializer takes the place of the default serializer; the ids
            // must still come back from both GetAll and AsQueryable.
            var provider = new GitDataProvider<StringItem>(_context, "data", new StringSerializer());
            provider.Insert(new[] { new StringItem { Id = "x", Data = "1" }, new StringItem { Id = "y", Data = "2" } });

            Assert.Equal(new[] { "x", "y" }, provider.GetAll().Select(i => i.Id).OrderBy(i => i));
            Assert.Equal("2", provider.AsQueryable().Cast<StringItem>().Single(i => i.Id == "y").Data);
        }

        [Fact]
        public void GetAll_RestoresAnIdAssignedFromTheBlobHash()
        {
            var provider = new GitDataProvider<Note>(_context);
            var note = new Note { Text = "no id" };
            provider.Insert(note);

            // A note inserted without an Id is given one during the insert, and GetAll returns the
            // same value; 40 is the length of a hex SHA-1 hash.
            Assert.Equal(note.Id, provider.GetAll().Single().Id);
            Assert.Equal(40, note.Id.Length);
        }

        [Fact]
        public void CountAndCountAll_CountEntriesOfTheBranch()
        {
            var provider = new GitDataProvider<Note>(_context);
            provider.Insert(new[] { new Note { Id = "a" }, new Note { Id = "b" } });

            Assert.Equal(1, provider.Count(n => n.Id == "b"));
            Assert.Equal(0, provider.Count(n => n.Id == "c"));
            Assert.Equal(2, provider.CountAll());
        }

        [Fact]
        public void Replace_SwapsTheStoredItem_AndReturnsZeroForAMissingId()
        {
            var provider = new GitDataProvider<Note>(_context);
            provider.Insert(new Note { Id = "a", Text = "old" });

            // The replacement's Id matches the filter; a missing Id returns 0 and, as CountAll
            // then shows, stores nothing.
            Assert.Equal(1, provider.Replace(n => n.Id == "a", new Note { Id = "a", Text = "new", CommitMessage = "swap" }));
            Assert.Equal("new", provider.Get(n => n.Id == "a").Single().Text);
            Assert.Equal(0, provider.Replace(n => n.Id == "b", new Note { Id = "b" }));
            Assert.Equal(1, provider.CountAll());

            // A replacement with no Id still takes the place of entry a: Get by a finds its text,
            // and the count stays at 1.
            Assert.Equal(1, provider.Replace(n => n.Id == "a", new Note { Text = "no id" }));
            Assert.Equal("no id", provider.Get(n => n.Id == "a").Single().Text);
            Assert.Equal(1, provider.CountAll());
        }

        [Fact]
        public void Delete_RemovesTheItem_AndAMissingIdWritesNoCommit()
        {
            var provider = new GitDataProvider<Note>(_context);
            provider.Insert(new[] { new Note { Id = "a" }, new Note { Id = "b" } });

            Assert.Equal(1, provider.Delete(n => n.Id == "a"));
            Assert.Equal(new[] { "b" }, provider.GetAll().Select(n => n.Id));
            // The count is taken between the two deletes, so the second one, which matches
            // nothing, can be shown to leave master unchanged.
            var commits = CommitCount;
            Assert.Equal(0, provider.Delete(n => n.Id == "a"));
            Assert.Equal(commits, CommitCount);
        }

        [Fact]
        public void InsertBatch_WithExistingIds_CommitsTheNewItemsAndReportsBoth()
        {
            var provider = new GitDataProvider<Note>(_context);
            var kept = new Note { Id = "a", Text = "kept" };
            var firstTwin = new Note { Id = "a", Text = "first twin" };
            // Within one batch, a later item that reuses an earlier Id is the duplicate; the
            // earlier item is processed and stored.
            var firstError = Assert.Throws<ProviderDuplicateKeyException<Note>>(() => provider.Insert(new[] { kept, firstTwin }));
            Assert.Equal(new[] { kept }, firstError.ProcessedItems);
            Assert.Equal(new[] { firstTwin }, firstError.DuplicateItems);
            var duplicate = new Note { Id = "a", Text = "dup" };
            var fresh = new Note { Id = "b", Text = "fresh" };
            var twin = new Note { Id = "b", Text = "twin" };

            // Here duplicate clashes with the stored a and twin clashes with fresh; the expected
            // list puts twin before duplicate, and the stored texts show that the first writers
            // kept their entries.
            var error = Assert.Throws<ProviderDuplicateKeyException<Note>>(() => provider.Insert(new[] { duplicate, fresh, twin }));

            Assert.Equal(new[] { fresh }, error.ProcessedItems);
            Assert.Equal(new[] { twin, duplicate }, error.DuplicateItems);
            Assert.Equal("fresh", provider.Get(n => n.Id == "b").Single().Text);
            Assert.Equal("kept", provider.Get(n => n.Id == "a").Single().Text);
        }

        [Fact]
        public void InvalidCalls_Throw()
        {
            var provider = new GitDataProvider<Note>(_context);
            // Before any insert, master does not exist, so reads, counts and deletes throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => provider.Get(n => n.Id == "a"));
            Assert.Throws<InvalidOperationException>(() => provider.Count(n => n.Id == "a"));
            Assert.Throws<InvalidOperationException>(() => provider.Delete(n => n.Id == "a"));

            provider.Insert(new Note { Id = "a", Text = "t" });
            Assert.Throws<NotSupportedException>(() => provider.Get(n => n.Text == "t"));
            Assert.Throws<NotSupportedException>(() => provider.Count(n => n.Id == "a" && n.Stars == 0));
            // A batch whose items carry different commit messages is rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => provider.Insert(new[]
            {
                new Note { Id = "b", CommitMessage = "one" },
                new Note { Id = "c", CommitMessage = "two" },
            }));
        }
    }
}
