// Stand-in for the outside assembly that holds NationalInstruments.Skyline.Shared.Service.
using System.Collections.Generic;

namespace NationalInstruments.Skyline.Shared.Service
{
    /// <summary>
    /// Service settings held in a dictionary.
    /// </summary>
    public class ServiceSettings : IServiceSettings
    {
        private readonly IDictionary<string, string> _settings;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceSettings"/> class.
        /// </summary>
        /// <param name="settings">The settings by key.</param>
        public ServiceSettings(IDictionary<string, string> settings)
        {
            _settings = settings;
        }

        /// <inheritdoc />
        public string GetSettingOrDefault(string key, string defaultValue)
        {
            return _settings.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }
}
