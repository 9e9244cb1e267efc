// Stand-in for Unity's PlayerPrefs (UnityEngine): kept in a file in the host's data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> _values;

        private static string FilePath => Path.Combine(Application.DataFolder, "PlayerPrefs.txt");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (_values == null)
                {
                    Load();
                }
                return _values;
            }
        }

        /// <summary>
        /// Reload does not exist in Unity's PlayerPrefs; it drops the cached values so the next
        /// read or write loads them again from the file.
        /// </summary>
        internal static void Reload() => _values = null;

        private static void Load()
        {
            _values = new Dictionary<string, object>();
            if (!File.Exists(FilePath))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 3)
                {
                    continue;
                }
                string key = Unescape(parts[0]);
                switch (parts[1])
                {
                    case "i":
                        _values[key] = int.Parse(parts[2], CultureInfo.InvariantCulture);
                        break;
                    case "f":
                        _values[key] = float.Parse(parts[2], CultureInfo.InvariantCulture);
                        break;
                    default:
                        _values[key] = Unescape(parts[2]);
                        break;
                }
            }
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    i++;
                    sb.Append(s[i] == 't' ? '\t' : s[i] == 'n' ? '\n' : s[i] == 'r' ? '\r' : s[i]);
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }

        public static void Save()
        {
            var lines = new List<string>();
            foreach (KeyValuePair<string, object> kv in Values)
            {
                string kind = kv.Value is int ? "i" : kv.Value is float ? "f" : "s";
                string text = kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : kv.Value is int i ? i.ToString(CultureInfo.InvariantCulture) : Escape((string)kv.Value);
                lines.Add(Escape(kv.Key) + "\t" + kind + "\t" + text);
            }
            File.WriteAllLines(FilePath, lines);
        }

        public static void SetInt(string key, int value)
        {
            Values[key] = value;
            // Each setter and delete in this stub rewrites the whole file at once, whereas Unity
            // keeps changes in memory until Save is called or the application quits.
            Save();
        }

        public static void SetFloat(string key, float value)
        {
            Values[key] = value;
            Save();
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value ?? string.Empty;
            Save();
        }

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key) => GetString(key, string.Empty);
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            Values.Remove(key);
            Save();
        }

        public static void DeleteAll()
        {
            Values.Clear();
            Save();
        }
    }
}
