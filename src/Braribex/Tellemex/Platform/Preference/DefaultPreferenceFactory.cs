using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Braribex.Vita.Core.Preference;
using Newtonsoft.Json;

namespace Braribex.Tellemex.Platform.Preference
{
    internal static class DefaultPreferenceFactory
    {
        /// <summary>
        /// Preferences kept as a JSON object of strings in the file
        /// LocalApplicationData/category/label. Initialize loads the file; Commit rewrites it whole.
        /// </summary>
        internal class DefaultPreferences : Preferences
        {
            private static readonly ConcurrentDictionary<string, object> FileLocks = new ConcurrentDictionary<string, object>();

            private readonly string _path;
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

            public DefaultPreferences(string category, string label)
            {
                _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.Create), category, label);
            }

            private object FileLock => FileLocks.GetOrAdd(_path, _ => new object());

            public Preferences Initialize()
            {
                lock (FileLock)
                {
                    try
                    {
                        if (File.Exists(_path))
                        {
                            var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_path));
                            foreach (var pair in values ?? new Dictionary<string, string>())
                            {
                                _values[pair.Key] = pair.Value;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // An unreadable file loads as an empty store; the next commit replaces it.
                    }
                }
                return this;
            }

            public Task<Preferences> InitializeAsync()
            {
                return Task.Run(Initialize);
            }

            public override string ParseString(string key)
            {
                lock (_values)
                {
                    return _values.TryGetValue(key, out var value) ? value : null;
                }
            }

            public override long ParseLong(string key)
            {
                return long.TryParse(ParseString(key), out var value) ? value : 0L;
            }

            public override Preferences Put(string key, string value)
            {
                lock (_values)
                {
                    _values[key] = value;
                }
                return this;
            }

            public override Preferences Put(string key, long value)
            {
                return Put(key, value.ToString());
            }

            public override bool HasKey(string key)
            {
                lock (_values)
                {
                    return _values.ContainsKey(key);
                }
            }

            public override ICollection<string> AllKeys()
            {
                lock (_values)
                {
                    return _values.Keys.ToList();
                }
            }

            public override Preferences Clear()
            {
                lock (_values)
                {
                    _values.Clear();
                }
                return this;
            }

            /// <summary>
            /// Writes a temporary file and moves it over the old one, so a reader never sees half
            /// a file.
            /// </summary>
            public override bool Commit()
            {
                try
                {
                    string json;
                    lock (_values)
                    {
                        json = JsonConvert.SerializeObject(_values);
                    }
                    lock (FileLock)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(_path));
                        var temporaryPath = _path + ".tmp";
                        File.WriteAllText(temporaryPath, json);
                        File.Move(temporaryPath, _path, true);
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public override Task<bool> CommitAsync()
            {
                return Task.Run(Commit);
            }
        }
    }
}
