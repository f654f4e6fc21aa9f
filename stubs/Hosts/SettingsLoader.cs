// Stand-in for the caller's settings store (ITrackedSettingsLoader): keeps the settings as JSON text, so
// each Get is a fresh copy; Reset puts the defaults back (with the DataFolder given, if any).
using System;
using System.Threading.Tasks;
using Docker.Core;
using Newtonsoft.Json;

namespace Docker.Stubs.Hosts
{
    public class SettingsLoader : ITrackedSettingsLoader
    {
        private readonly object _lock = new object();
        private readonly string _defaults;
        private string _json;

        public SettingsLoader(string dataFolder = null)
        {
            var defaults = new Settings();
            defaults.DataFolder = dataFolder ?? defaults.DataFolder;
            _json = _defaults = JsonConvert.SerializeObject(defaults);
        }

        public Settings Get()
        {
            lock (_lock)
            {
                return JsonConvert.DeserializeObject<Settings>(_json);
            }
        }

        public void SaveChanges(Action<Settings> changes)
        {
            lock (_lock)
            {
                var settings = Get();
                changes(settings);
                _json = JsonConvert.SerializeObject(settings);
            }
        }

        public Task Reset()
        {
            lock (_lock)
            {
                _json = _defaults;
            }

            return Task.CompletedTask;
        }
    }
}
