// Stand-in for the outside assembly that holds NationalInstruments.Skyline.Shared.Service.
namespace NationalInstruments.Skyline.Shared.Service
{
    /// <summary>
    /// Gives a service's settings by key.
    /// </summary>
    public interface IServiceSettings
    {
        /// <summary>
        /// Gets the value set for a key, else the given default.
        /// </summary>
        /// <param name="key">The setting's key.</param>
        /// <param name="defaultValue">The value returned when the key is not set.</param>
        /// <returns>The setting's value, or the default.</returns>
        string GetSettingOrDefault(string key, string defaultValue);
    }
}
