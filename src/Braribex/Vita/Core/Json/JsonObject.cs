using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Braribex.Vita.Core.Json
{
    /// <summary>
    /// Mutable JSON object. Getters are tolerant: a missing key or a value of another type gives
    /// the default (or null).
    /// </summary>
    public class JsonObject
    {
        private readonly JObject _object;

        internal JsonObject(JObject o)
        {
            _object = o;
        }

        internal JObject Token => _object;

        public JsonObject Put(string key, string value) => Set(key, new JValue(value));

        public JsonObject Put(string key, int value) => Set(key, new JValue(value));

        public JsonObject Put(string key, long value) => Set(key, new JValue(value));

        public JsonObject Put(string key, bool value) => Set(key, new JValue(value));

        public JsonObject Put(string key, double value) => Set(key, new JValue(value));

        public JsonObject Put(string key, JsonObject value) => Set(key, (JToken) value?.Token ?? JValue.CreateNull());

        public JsonObject Put(string key, JsonArray value) => Set(key, (JToken) value?.Token ?? JValue.CreateNull());

        public string ParseString(string key) => ParseString(key, null);

        public string ParseString(string key, string defaultValue)
        {
            return Get(key)?.Type == JTokenType.String ? (string) Get(key) : defaultValue;
        }

        public int ParseInt(string key) => ParseInt(key, 0);

        public int ParseInt(string key, int defaultValue)
        {
            return (Get(key) as JValue)?.Value is long value && value >= int.MinValue && value <= int.MaxValue
                ? (int) value
                : defaultValue;
        }

        public long ParseLong(string key) => ParseLong(key, 0L);

        public long ParseLong(string key, long defaultValue)
        {
            return (Get(key) as JValue)?.Value is long value ? value : defaultValue;
        }

        public double ParseDouble(string key)
        {
            var value = Get(key);
            return value?.Type == JTokenType.Float || value?.Type == JTokenType.Integer ? (double) value : 0d;
        }

        public bool ParseBool(string key) => ParseBool(key, false);

        public bool ParseBool(string key, bool defaultValue)
        {
            var value = Get(key);
            return value?.Type == JTokenType.Boolean ? (bool) value : defaultValue;
        }

        public JsonObject ParseJsonObject(string key)
        {
            return Get(key) is JObject o ? new JsonObject(o) : null;
        }

        public JsonArray ParseJsonArray(string key)
        {
            return Get(key) is JArray a ? new JsonArray(a) : null;
        }

        public bool HasKey(string key)
        {
            return key != null && _object.ContainsKey(key);
        }

        public ICollection<string> AllKeys()
        {
            return _object.Properties().Select(p => p.Name).ToList();
        }

        public string ToPrettyString()
        {
            return _object.ToString(Formatting.Indented);
        }

        public override string ToString()
        {
            return _object.ToString(Formatting.None);
        }

        private JsonObject Set(string key, JToken value)
        {
            _object[key] = value;
            return this;
        }

        private JToken Get(string key)
        {
            return key != null && _object.TryGetValue(key, out var value) ? value : null;
        }
    }
}
