using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace IXVEVO.PdsmqManaged.Core.Client
{
    /// <summary>
    /// The factory settings shipped beside the library (FactorySettings.json) and the local ones
    /// kept for this user (LocalApplicationData/IXVEVO/PdsmqManaged/LocalSettings.json), both flat
    /// JSON objects of strings.
    /// </summary>
    public sealed class Settings
    {
        private const string FactorySettingsFileName = "FactorySettings.json";
        private const string LocalSettingsFileName = "LocalSettings.json";

        private static readonly object InstanceLock = new object();
        private static Task<Settings> _instance;

        private readonly Dictionary<string, string> _factoryValues;
        private readonly Dictionary<string, string> _localValues;

        private Settings(Dictionary<string, string> factoryValues, Dictionary<string, string> localValues)
        {
            _factoryValues = factoryValues;
            _localValues = localValues;
        }

        /// <summary>True when a local value changed since the local settings were loaded or saved.</summary>
        public bool Modified { get; private set; }

        private static string LocalSettingsPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                    "IXVEVO", "PdsmqManaged", LocalSettingsFileName);
            }
        }

        /// <summary>Returns the process's settings, loading them on the first call; a malformed file throws.</summary>
        public static Task<Settings> GetInstanceAsync()
        {
            lock (InstanceLock)
            {
                return _instance ?? (_instance = LoadAsync());
            }
        }

        /// <summary>Returns the factory value of <paramref name="key"/>, or null.</summary>
        public string GetFactoryValue(string key)
        {
            string value;
            return _factoryValues.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>Returns the local value of <paramref name="key"/>, or null.</summary>
        public string GetLocalValue(string key)
        {
            string value;
            return _localValues.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>Sets the local value of <paramref name="key"/>; returns whether it changed.</summary>
        public bool SetLocalValue(string key, string value)
        {
            if (GetLocalValue(key) == value)
            {
                return false;
            }

            _localValues[key] = value;
            Modified = true;
            return true;
        }

        /// <summary>Writes the local settings file, creating its folder.</summary>
        public async Task SaveLocalSettingsAsync()
        {
            var path = LocalSettingsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new StreamWriter(path))
            {
                await writer.WriteAsync(JsonConvert.SerializeObject(_localValues, Formatting.Indented)).ConfigureAwait(false);
            }

            Modified = false;
        }

        private static async Task<Settings> LoadAsync()
        {
            var factoryValues = await ReadAsync(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FactorySettingsFileName)).ConfigureAwait(false);
            var localValues = await ReadAsync(LocalSettingsPath).ConfigureAwait(false);
            return new Settings(factoryValues, localValues);
        }

        private static async Task<Dictionary<string, string>> ReadAsync(string path)
        {
            if (!File.Exists(path))
            {
                return new Dictionary<string, string>();
            }

            using (var reader = new StreamReader(path))
            {
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(await reader.ReadToEndAsync().ConfigureAwait(false))
                    ?? new Dictionary<string, string>();
            }
        }
    }
}
