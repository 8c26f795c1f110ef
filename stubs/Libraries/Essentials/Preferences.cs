// Stand-in for Xamarin.Essentials' Preferences: string values kept in a JSON file (SELVINO_PREFERENCES_FILE, default LocalApplicationData/selvino/preferences.json), as the phone keeps them.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Only strings are stored in this stub, unlike Xamarin.Essentials, which also has Get and
        /// Set overloads for bool, int, double, float, long and DateTime, plus sharedName variants.
        /// </summary>
        public static string Get(string key, string defaultValue)
        {
            lock (Gate)
            {
                return Load().TryGetValue(key, out var value) ? value : defaultValue;
            }
        }

        /// <summary>A null value removes the key.</summary>
        public static void Set(string key, string value)
        {
            lock (Gate)
            {
                var values = Load();
                if (value == null)
                {
                    values.Remove(key);
                }
                else
                {
                    values[key] = value;
                }
                Save(values);
            }
        }

        public static void Remove(string key)
        {
            lock (Gate)
            {
                var values = Load();
                if (values.Remove(key))
                {
                    Save(values);
                }
            }
        }

        public static bool ContainsKey(string key)
        {
            lock (Gate)
            {
                return Load().ContainsKey(key);
            }
        }

        private static string FilePath =>
            Environment.GetEnvironmentVariable("SELVINO_PREFERENCES_FILE") is string path && path.Length > 0
                ? path
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "selvino", "preferences.json");

        private static Dictionary<string, string> Load()
        {
            var path = FilePath;
            return File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }

        private static void Save(Dictionary<string, string> values)
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonConvert.SerializeObject(values, Formatting.Indented));
        }
    }
}
