/*
 * Carries the two optional parts of provider setup, a BSON model registrar and index
 * specifications. The provider skips whichever one is left null.
 */
using System.Collections.Generic;
using MongoDB.Driver;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public class OptionalMongoConfiguration<T> where T : class
    {
        public OptionalMongoConfiguration(){}

        public OptionalMongoConfiguration(IBsonDataModelRegistrar modelRegistrar, IEnumerable<MongoIndexSpecification<T>> indexSpecifications)
        {
            ModelRegistrar = modelRegistrar;
            IndexSpecifications = indexSpecifications;
        }

        public IBsonDataModelRegistrar ModelRegistrar { get; set; }
        public IEnumerable<MongoIndexSpecification<T>> IndexSpecifications { get; set; }
    }
}
