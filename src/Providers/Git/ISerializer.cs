using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.DataStore.Providers.Git
{
    /// <summary>
    /// Defines methods for serializing and deserializing an object of type T.
    /// </summary>
    /// <typeparam name="T">The type to serialize and deserialize</typeparam>
    public interface ISerializer<T>
    {
        /// <summary>
        /// Deserializes a string into an object of type T.
        /// </summary>
        /// <param name="text">The serialized string.</param>
        /// <returns>An object of type T.</returns>
        T Deserialize(string text);

        /// <summary>
        /// Serializes an object of type T into a string.
        /// </summary>
        /// <param name="obj">The object to serialize into a string.</param>
        /// <returns>A string.</returns>
        [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        string Serialize(T obj);
    }
}
