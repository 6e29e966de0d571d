using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using NationalInstruments.Skyline.Shared.Service;
using Xunit;

namespace NationalInstruments.Skyline.DataStore.Tests
{
    public class ConnectionSettingsTests : IClassFixture<MongoStandInFixture>
    {
        private readonly MongoStandInFixture _fixture;

        public ConnectionSettingsTests(MongoStandInFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Builds the factory from a fresh container on each call and asserts that two lookups give
        /// the same instance, so the export is shared within a container; only the returned
        /// settings outlive the disposed container.
        /// </summary>
        private static ConnectionSettings FromServiceSettings(Dictionary<string, string> settings)
        {
            using (var container = new CompositionContainer(new AssemblyCatalog(typeof(DataStoreConnectionProviderFactory).Assembly)))
            {
                var factory = container.GetExportedValue<IDataStoreConnectionProviderFactory>();
                Assert.Same(factory, container.GetExportedValue<IDataStoreConnectionProviderFactory>());
                return factory.CreateMongoDataStoreConnectionProvider(new ServiceSettings(settings)).GetDataStoreConnectionSettings();
            }
        }

        [Fact]
        public void CustomConnectionString_IsUsedAsItIs()
        {
            // MongoHost is set as well, to show that the separate keys are ignored when a custom
            // connection string is present.
            var settings = FromServiceSettings(new Dictionary<string, string>
            {
                [MongoConfigurationConstants.MongoCustomConnectionString] = "mongodb://db1:1234/orders",
                [MongoConfigurationConstants.MongoHost] = "ignored",
            });
            var withoutDatabase = FromServiceSettings(new Dictionary<string, string> { [MongoConfigurationConstants.MongoCustomConnectionString] = "mongodb://db1:1234" });

            // The database is taken from the path of the custom string, and is null when the
            // string has no path.
            Assert.Equal(new ConnectionSettings("mongodb://db1:1234/orders", "orders"), settings);
            Assert.Equal(new ConnectionSettings("mongodb://db1:1234", null), withoutDatabase);
        }

        [Fact]
        public void SeparateKeys_BuildTheConnectionString()
        {
            var settings = FromServiceSettings(new Dictionary<string, string>
            {
                [MongoConfigurationConstants.MongoHost] = "db2",
                [MongoConfigurationConstants.MongoPort] = "27018",
                [MongoConfigurationConstants.MongoUser] = "admin",
                [MongoConfigurationConstants.MongoPassword] = "secret",
                [MongoConfigurationConstants.MongoDatabase] = "inventory",
                [MongoConfigurationConstants.MongoUseTls] = "true",
            });
            var url = new MongoUrl(settings.ConnectionString);
            // An empty dictionary exposes the defaults: localhost:27017, no user, no database and
            // no TLS.
            var defaults = new MongoUrl(FromServiceSettings(new Dictionary<string, string>()).ConnectionString);

            Assert.Equal("inventory", settings.Database);
            Assert.Equal(("db2:27018", "admin", "secret", "inventory", true), (url.Server.ToString(), url.Username, url.Password, url.DatabaseName, url.UseTls));
            Assert.Equal(("localhost:27017", null, null, false), (defaults.Server.ToString(), defaults.Username, defaults.DatabaseName, defaults.UseTls));
        }

        [Fact]
        public void MongoDataContext_OpensTheDatabaseFromTheSettings()
        {
            var settings = FromServiceSettings(new Dictionary<string, string>
            {
                [MongoConfigurationConstants.MongoHost] = "127.0.0.1",
                [MongoConfigurationConstants.MongoPort] = _fixture.Server.Port.ToString(),
                [MongoConfigurationConstants.MongoDatabase] = "settings_db",
            });
            var context = new MongoDataContext(settings);
            var provider = new MongoDataProvider<Widget>(context, "widgets");

            provider.Insert(new Widget { Id = "1", Name = "bolt" });

            Assert.Equal("settings_db", context.Database.DatabaseNamespace.DatabaseName);
            Assert.Equal("bolt", context.Database.GetCollection<Widget>("widgets").Find(w => w.Id == "1").Single().Name);
        }

        [Fact]
        public void ConnectionSettings_CompareOrdinallyAndHandleNulls()
        {
            var settings = new ConnectionSettings("mongodb://a", "db");
            ConnectionSettings none = null;

            // Equality compares both strings with case mattering, so "db" and "DB" differ, and the
            // operators accept null on either side.
            Assert.True(settings == new ConnectionSettings("mongodb://a", "db"));
            Assert.Equal(settings.GetHashCode(), new ConnectionSettings("mongodb://a", "db").GetHashCode());
            Assert.True(settings != new ConnectionSettings("mongodb://a", "DB"));
            Assert.False(settings.Equals(none));
            Assert.True(none == null);
            Assert.True(none != settings);
        }
    }
}
