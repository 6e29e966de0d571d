/*
 * Converts items to and from JSON text with Newtonsoft.Json, which is the provider's default
 * serializer.
 */
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.DataStore.Providers.Git
{
    public class JsonSerializer<T> : ISerializer<T>
    {
        public T Deserialize(string text) => JsonConvert.DeserializeObject<T>(text);

        public string Serialize(T obj) => JsonConvert.SerializeObject(obj);
    }
}
