/*
 * Stores StringItem.Data as the file text verbatim; Id and CommitMessage are never written.
 */
namespace NationalInstruments.Skyline.DataStore.Providers.Git
{
    public class StringSerializer : ISerializer<StringItem>
    {
        public StringItem Deserialize(string text) => new StringItem { Data = text };

        public string Serialize(StringItem obj) => obj.Data;
    }
}
