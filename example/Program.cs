using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using LibGit2Sharp;
using NationalInstruments.Skyline.DataStore;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Git;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using NationalInstruments.Skyline.Shared.Service;

namespace DataStoreExample
{
    /// <summary>
    /// A part stored by both providers.
    /// </summary>
    public class Part : IItem
    {
        /// <summary>
        /// Gets or sets the part's id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the commit message of the Git provider.
        /// </summary>
        public string CommitMessage { get; set; }

        /// <summary>
        /// Gets or sets the part's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets how many parts are in stock.
        /// </summary>
        public int Stock { get; set; }

        /// <inheritdoc />
        public override string ToString() => $"{Id}: {Name} x{Stock}";
    }

    /// <summary>
    /// Stores, queries, updates and deletes parts through the MongoDB and Git providers.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example.
        /// </summary>
        /// <param name="args">Service settings as Key=Value, such as Mongo.Port=27017 Mongo.Database=example.</param>
        public static void Main(string[] args)
        {
            var settings = args.Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
            using (var container = new CompositionContainer(new AssemblyCatalog(typeof(IDataStoreConnectionProviderFactory).Assembly)))
            {
                var factory = container.GetExportedValue<IDataStoreConnectionProviderFactory>();
                var connection = factory.CreateMongoDataStoreConnectionProvider(new ServiceSettings(settings)).GetDataStoreConnectionSettings();
                Console.WriteLine($"MongoDB at {connection.ConnectionString}, database {connection.Database}");
                Run(new MongoDataProvider<Part>(new MongoDataContext(connection), "parts"));
            }

            var path = Path.Combine(Path.GetTempPath(), "datastore-example-" + Guid.NewGuid().ToString("N"));
            Repository.Init(path);
            Console.WriteLine($"Git repository at {path}");
            using (var context = new GitDataContext(path, new RepositoryOptions { Identity = new Identity("Example", "example@localhost") }))
            {
                Run(new GitDataProvider<Part>(context));
            }
        }

        private static void Run(IDataProvider<Part> provider)
        {
            provider.Insert(new[]
            {
                new Part { Id = "p1", Name = "bolt", Stock = 10, CommitMessage = "Add parts" },
                new Part { Id = "p2", Name = "nut", Stock = 0, CommitMessage = "Add parts" },
                new Part { Id = "p3", Name = "gear", Stock = 3, CommitMessage = "Add parts" },
            });
            Print("stored", provider.GetAll());
            Print("found by filter Id == \"p3\"", provider.Get(new FilterParser<Part>().Parse("Id == \"p3\"")));
            provider.Update(part => part.Id == "p2", new Changes<Part>().Add(part => part.Stock, 25));
            provider.Delete(part => part.Id == "p1");
            Print("after updating p2 and deleting p1", provider.GetAll());
        }

        private static void Print(string title, System.Collections.Generic.IEnumerable<Part> parts)
        {
            Console.WriteLine($"  {title}: {string.Join(", ", parts.OrderBy(part => part.Id))}");
        }
    }
}
