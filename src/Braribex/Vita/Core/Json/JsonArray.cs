using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Braribex.Vita.Core.Json
{
    /// <summary>
    /// Mutable JSON array. Indexed getters give null for an index out of range or another type.
    /// </summary>
    public class JsonArray
    {
        private readonly JArray _array;

        internal JsonArray(JArray a)
        {
            _array = a;
        }

        internal JArray Token => _array;

        public int Size()
        {
            return _array.Count;
        }

        public JsonArray Append(string value)
        {
            _array.Add(new JValue(value));
            return this;
        }

        public JsonArray Append(JsonObject value)
        {
            _array.Add((JToken) value?.Token ?? JValue.CreateNull());
            return this;
        }

        public string ParseString(int index)
        {
            return Get(index)?.Type == JTokenType.String ? (string) Get(index) : null;
        }

        public JsonObject ParseJsonObject(int index)
        {
            return Get(index) is JObject o ? new JsonObject(o) : null;
        }

        public override string ToString()
        {
            return _array.ToString(Formatting.None);
        }

        private JToken Get(int index)
        {
            return index >= 0 && index < _array.Count ? _array[index] : null;
        }
    }
}
