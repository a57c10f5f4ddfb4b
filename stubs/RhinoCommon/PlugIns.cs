// A stand-in for Rhino's plug-in base and its persistent settings; Rhino itself is not rebuilt.
using System.Text.Json;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime
    {
        Disabled,
        AtStartup,
        WhenNeeded,
    }

    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog,
        ErrorNoDialog,
    }

    public abstract class PlugIn
    {
        private PersistentSettings _settings;

        /// <summary>Kept in a file under the user's home, one per plug-in, so a restart keeps them.</summary>
        public PersistentSettings Settings => _settings ??= new PersistentSettings(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rhino", GetType().FullName + ".settings.json"));

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown()
        {
        }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino
{
    /// <summary>Named string and integer values, written to their file on every change.</summary>
    public sealed class PersistentSettings
    {
        private readonly string _file;
        private readonly Dictionary<string, string> _values;

        internal PersistentSettings(string file)
        {
            _file = file;
            // This stub reads the values as JSON from a file under the user's home and keeps only
            // strings, unlike Rhino, which keeps plug-in settings in XML files in its own settings
            // folder.
            _values = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new()
                : new();
        }

        public string GetString(string key, string defaultValue) =>
            _values.TryGetValue(key, out var value) ? value : defaultValue;

        public int GetInteger(string key, int defaultValue) =>
            _values.TryGetValue(key, out var value) && int.TryParse(value, out var number) ? number : defaultValue;

        public void SetString(string key, string value)
        {
            _values[key] = value ?? string.Empty;
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_values));
        }

        public void SetInteger(string key, int value) => SetString(key, value.ToString());
    }
}
