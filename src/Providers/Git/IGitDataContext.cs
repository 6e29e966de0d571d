using System;
using LibGit2Sharp;

namespace NationalInstruments.Skyline.DataStore.Providers.Git
{
    /// <summary>
    /// Defines methods and properties for creating a Git collection data provider.
    /// </summary>
    public interface IGitDataContext : IDisposable
    {
        /// <summary>
        /// Provides the Git repository used to write objects and perform Git commands.
        /// </summary>
        Repository Repository { get; }

        /// <summary>
        /// Provides the git author used to commit changes to the repository.
        /// </summary>
        Identity Author { get; }
    }
}
