using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Braribex.Vita.Core.Json
{
    /// <summary>
    /// JSON entry point over Newtonsoft.Json. Parsing never throws: bad text gives null.
    /// </summary>
    public class JsonFactory
    {
        private static readonly JsonFactory Instance = new JsonFactory();

        private JsonFactory()
        {
        }

        public static JsonFactory GetInstance()
        {
            return Instance;
        }

        public JsonObject CreateJsonObject()
        {
            return new JsonObject(new JObject());
        }

        public JsonArray CreateJsonArray()
        {
            return new JsonArray(new JArray());
        }

        public JsonObject GetJsonObject(string json)
        {
            return Parse(json) is JObject o ? new JsonObject(o) : null;
        }

        public JsonArray GetJsonArray(string json)
        {
            return Parse(json) is JArray a ? new JsonArray(a) : null;
        }

        public string SerializeObject(object o)
        {
            return JsonConvert.SerializeObject(o);
        }

        public T DeserializeObject<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        private static JToken Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
