/*
 * Checks the JsonFactory wrapper. Typed getters return a default instead of throwing on a missing
 * key or a value of another type, and failed parses return null. Put and Append chain to build
 * compact text.
 */
using Braribex.Vita.Core.Json;
using Xunit;

namespace Braribex.Tests.Core
{
    public class JsonTests
    {
        [Fact]
        public void GettersGiveDefaultForMissingKeyOrWrongType()
        {
            var json = JsonFactory.GetInstance().GetJsonObject("{\"n\":\"7\",\"s\":7,\"big\":5000000000,\"b\":true}");

            Assert.Null(json.ParseString("missing"));
            Assert.Equal("x", json.ParseString("s", "x"));
            // The string "7" is not coerced to an int, and 5000000000 is beyond int range, so both
            // give the supplied -1; ParseLong does read the large value.
            Assert.Equal(-1, json.ParseInt("n", -1));
            Assert.Equal(-1, json.ParseInt("big", -1));
            Assert.Equal(5000000000L, json.ParseLong("big"));
            Assert.False(json.ParseBool("n"));
            Assert.True(json.ParseBool("b"));
            Assert.Null(json.ParseJsonArray("b"));
        }

        [Fact]
        public void ParseFailureGivesNull()
        {
            Assert.Null(JsonFactory.GetInstance().GetJsonObject("{not json"));
            // Valid JSON is still refused when it is an array and an object was asked for.
            Assert.Null(JsonFactory.GetInstance().GetJsonObject("[1]"));
            Assert.Null(JsonFactory.GetInstance().GetJsonArray(null));
        }

        [Fact]
        public void PutBuildsCompactText()
        {
            var factory = JsonFactory.GetInstance();
            var json = factory.CreateJsonObject().Put("a", 1).Put("b", "x")
                .Put("c", factory.CreateJsonArray().Append("y").Append(factory.CreateJsonObject().Put("d", true)));

            Assert.Equal("{\"a\":1,\"b\":\"x\",\"c\":[\"y\",{\"d\":true}]}", json.ToString());
            Assert.True(json.ParseJsonArray("c").ParseJsonObject(1).ParseBool("d"));
        }
    }
}
