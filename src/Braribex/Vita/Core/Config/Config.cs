using System;

namespace Braribex.Vita.Core.Config
{
    /// <summary>
    /// Settings: each key is read on every call from the environment variable of the same name,
    /// else the caller's default is returned.
    /// </summary>
    public class Config
    {
        private static readonly Config Instance = new Config();

        private Config()
        {
        }

        public static Config GetInstance()
        {
            return Instance;
        }

        public string Get(string key, string defaultValue)
        {
            var value = Environment.GetEnvironmentVariable(key);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        public int GetInt(string key, int defaultValue)
        {
            return int.TryParse(Get(key, null), out var value) ? value : defaultValue;
        }

        public long GetLong(string key, long defaultValue)
        {
            return long.TryParse(Get(key, null), out var value) ? value : defaultValue;
        }

        public bool GetBool(string key, bool defaultValue)
        {
            return bool.TryParse(Get(key, null), out var value) ? value : defaultValue;
        }
    }
}
