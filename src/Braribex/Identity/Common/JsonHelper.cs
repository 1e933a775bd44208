using System.Text;
using LitJson;

namespace Braribex.Identity.Common
{
    /// <summary>
    ///     Provides convenient methods for serializing from and deserializing to JSON.
    /// </summary>
    internal class JsonHelper
    {
        /// <summary>
        ///     Serializes an object to JSON.
        /// </summary>
        /// <param name="obj">The object to serialize.</param>
        /// <param name="indented">Determines whether to format the JSON or not.</param>
        /// <returns>The serialized object.</returns>
        /// <exception cref="JsonException"></exception>
        public static string Serialize(object obj, bool indented = false)
        {
            if (!indented)
            {
                return JsonMapper.ToJson(obj);
            }

            // Indented output uses a two-space indent; the compact branch above relies on
            // JsonMapper's default writer.
            StringBuilder sb = new StringBuilder();
            JsonWriter writer = new JsonWriter(sb)
            {
                PrettyPrint = true,
                IndentValue = 2
            };
            JsonMapper.ToJson(obj, writer);
            return sb.ToString();
        }

        /// <summary>
        ///     Serializes an object to JSON.
        /// </summary>
        /// <param name="obj">The object to serialize.</param>
        /// <param name="defVal">The default value to return if any exceptions were thrown.</param>
        /// <param name="indented">Determines whether to format the JSON or not.</param>
        /// <returns>The serialized object.</returns>
        public static string SerializeOrDefault(object obj, string defVal = "", bool indented = false)
        {
            // Any exception, not only JsonException, yields defVal, so a failure cannot be told
            // apart from a result equal to defVal.
            try
            {
                return Serialize(obj, indented);
            }
            catch
            {
                return defVal;
            }
        }

        /// <summary>
        ///     Deserializes JSON data to an object.
        /// </summary>
        /// <typeparam name="T">The type of the result.</typeparam>
        /// <param name="json">The JSON to deserialize.</param>
        /// <returns>The deserialized object.</returns>
        /// <exception cref="JsonException"></exception>
        public static T Deserialize<T>(string json)
        {
            return JsonMapper.ToObject<T>(json);
        }

        /// <summary>
        ///     Deserializes JSON data to an object.
        /// </summary>
        /// <typeparam name="T">The type of the result.</typeparam>
        /// <param name="json">The JSON to deserialize.</param>
        /// <param name="defVal">The default value to return if any exceptions were thrown.</param>
        /// <returns>The deserialized object.</returns>
        public static T DeserializeOrDefault<T>(string json, T defVal = default(T))
        {
            // Any exception yields defVal; with the default argument that is default(T), null for
            // reference types.
            try
            {
                return Deserialize<T>(json);
            }
            catch
            {
                return defVal;
            }
        }
    }
}
