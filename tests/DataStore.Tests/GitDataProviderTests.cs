using System;
using System.IO;
using System.Linq;
using LibGit2Sharp;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Git;
using Xunit;

namespace NationalInstruments.Skyline.DataStore.Tests
{
    public class Note : IItem
    {
        public string Id { get; set; }
        public string CommitMessage { get; set; }
        public string Text { get; set; }
        public int Stars { get; set; }
    }

    public sealed class GitDataProviderTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly GitDataContext _context;

        public GitDataProviderTests()
        {
            Repository.Init(_path);
            _context = new GitDataContext(_path, new RepositoryOptions { Identity = new Identity("Tester", "tester@example.com") });
        }

        public void Dispose()
        {
            _context.Dispose();
            foreach (var file in Directory.EnumerateFiles(_path, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }

            Directory.Delete(_path, true);
        }

        [Fact]
        public void Update_SetsChangedMembersAndStoresTheItem()
        {
            var provider = new GitDataProvider<Note>(_context);
            provider.Insert(new Note { Id = "a", Text = "old", Stars = 1 });

            var updated = provider.Update(n => n.Id == "a", new Changes<Note>().Add(n => n.Text, "new").Add(n => n.Stars, 5));

            Assert.Equal(1, updated);
            var note = provider.Get(n => n.Id == "a").Single();
            Assert.Equal(("new", 5), (note.Text, note.Stars));
            Assert.Equal(0, provider.Update(n => n.Id == "missing", new Changes<Note>().Add(n => n.Stars, 2)));
        }
    }
}
