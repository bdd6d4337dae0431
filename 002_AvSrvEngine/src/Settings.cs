/*
 * Holds key/value settings as text lines of the form "key = value" and moves them between a file,
 * strings and other Settings objects. LoadTable parses text into Table, and later lines override
 * earlier ones. Save writes Table back with the same delimiter. AddFrom merges without overwriting
 * and Update merges with overwriting; Load and Save retry on IOException. Path defaults to
 * SavapiHelper.SettingsPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;

namespace AvSrvEngine
{
    /// <summary>
    /// Dictionary-like Key-Value table - Equalent of section in ini file
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// The spaces are part of the delimiter: "a=b" holds no value, and "k = x = y" gives key
        /// "k" and value "x = y".
        /// </summary>
        private const string Delimiter = " = ";

        private string _settingsPath = SavapiHelper.SettingsPath;

        public string Path
        {
            get { return _settingsPath; }
            set { _settingsPath = value; }
        }

        /// <summary>
        /// Public and uses the default comparer, so keys are case-sensitive and callers can change
        /// it directly.
        /// </summary>
        public Dictionary<string, string> Table = new Dictionary<string, string>();


        public Settings()
        {
        }

        public Settings(string filePath)
        {
            Path = filePath;
        }

        /// <summary>
        /// Merges into Table without clearing it; keys are not trimmed and null content throws.
        /// </summary>
        public void LoadTable(string content)
        {
            using (var reader = new StringReader(content))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The value is all that follows the first delimiter; a line without one holds no value.
                    string[] keyValue = line.Split(new[] { Delimiter }, 2, StringSplitOptions.None);
                    if (keyValue.Length < 2)
                        continue;
                    if (!Table.ContainsKey(keyValue[0]))
                    {
                        //add
                        Table.Add(keyValue[0], keyValue[1]);
                    }
                    else
                    {
                        //update value
                        Table[keyValue[0]] = keyValue[1];
                    }
                }
            }
        }

        //no-overwrite
        public void Add(string key, object value)
        {
            // Keeps an existing value. Convert.ToString turns a null value into an empty string.
            if (AlreadyContains(key))
                return;

            Table.Add(key, Convert.ToString(value));
        }

        /// <summary>
        /// Keys already here keep their values.
        /// </summary>
        public void AddFrom(Settings settings)
        {
            foreach (var pair in settings.Table)
            {
                if (!Table.ContainsKey(pair.Key))
                    Table.Add(pair.Key, pair.Value);
            }
        }

        /// <param name="serializedSettings">serialized settings in string format</param>
        public void AddFrom(string serializedSettings)
        {
            var settings = new Settings();
            settings.LoadTable(serializedSettings);
            AddFrom(settings);
        }

        /// <summary>
        /// Server -> Client
        /// if client has value -> apply it (override server)
        /// if client hasn't the value -> add from server
        /// </summary>
        /// <param name="source">Settings from the server</param>
        public void Update(Settings source)
        {
            // Each key in source is added or overwrites the value here, so source values win.
            foreach (var pair in source.Table)
            {
                if (!Table.ContainsKey(pair.Key))
                {
                    Table.Add(pair.Key, pair.Value);
                }
                else
                {
                    Table[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// Server -> Client
        /// if client has value -> apply it (override server)
        /// if client hasn't the value -> add from server
        /// </summary>
        /// <param name="serializedSettings">Settings from the server</param>
        public void Update(string serializedSettings)
        {
            var settings = new Settings();
            settings.LoadTable(serializedSettings);
            Update(settings);
        }

        public void Clear()
        {
            Table.Clear();
        }

        /// <summary>
        /// A missing file throws FileNotFoundException. Up to 10 attempts are made with 200 ms
        /// sleeps between them; the filter fails on the last attempt, so its IOException escapes.
        /// The file's lines are merged into Table rather than replacing it.
        /// </summary>
        public void Load()
        {
            if (!File.Exists(Path))
                throw new FileNotFoundException("FileNotFoundException");

            int retries = 10;
            while (retries > 0)
            {
                try
                {
                    var content = File.ReadAllText(Path);

                    LoadTable(content);
                    break;
                }
                catch (IOException) when (retries > 1)
                {
                    System.Threading.Thread.Sleep(200);
                }
                finally
                {
                    retries--;
                }
            }
        }

        public void Save()
        {
            var contentBuilder = new StringBuilder(3072);
            contentBuilder.Length = 0;

            foreach (var pair in Table)
            {
                contentBuilder.Append(pair.Key);
                contentBuilder.Append(Delimiter);
                contentBuilder.Append(pair.Value);
                contentBuilder.AppendLine();
            }

            // Same retry scheme as Load: at most 9 sleeps before the final IOException propagates.
            int retries = 10;
            while (retries > 0)
            {
                try
                {
                    File.WriteAllText(Path, contentBuilder.ToString());
                    break;
                }
                catch (IOException) when (retries > 1)
                {
                    System.Threading.Thread.Sleep(200);
                }
                finally
                {
                    retries--;
                }
            }
        }

        public string Get(string key, string defaultValue = null)
        {
            return Table.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public bool AlreadyContains(string key)
        {
            return Table.ContainsKey(key);
        }

        /// <summary>
        /// Overwrites the value and saves at once unless saveLater is set or Path is empty; several
        /// changes can use saveLater and end with one Save.
        /// </summary>
        public void Set(string key, object value, bool saveLater = false)
        {
            Table[key] = Convert.ToString(value);
            if (!saveLater && !string.IsNullOrEmpty(Path))
                Save();
        }

        /// <summary>
        /// Uses the same line format as Save, so the result can be passed to AddFrom(string) or
        /// Update(string).
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var kvPair in Table)
            {
                sb.AppendLine(kvPair.Key + Delimiter + kvPair.Value);
            }

            return sb.ToString();
        }
    }
}
