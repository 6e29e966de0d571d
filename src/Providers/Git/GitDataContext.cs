/*
 * Opens a LibGit2Sharp repository at a given path with caller-supplied options, then exposes the
 * repository, the path and the options' identity as the author. Disposing the context disposes the
 * repository.
 */
using System;
using LibGit2Sharp;

namespace NationalInstruments.Skyline.DataStore.Providers.Git
{
    public class GitDataContext : IGitDataContext
    {
        private readonly RepositoryOptions _config;
        private readonly Repository _repo;

        public GitDataContext(string path, RepositoryOptions configuration)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
            _config = configuration ?? throw new ArgumentNullException(nameof(configuration));

            // The repository is opened during construction, so a path that cannot be opened fails
            // here rather than on first use.
            _repo = new Repository(Path, _config);
        }

        public Repository Repository => _repo;

        public Identity Author => _config.Identity;

        public string Path { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _repo.Dispose();
            }
        }
    }
}
