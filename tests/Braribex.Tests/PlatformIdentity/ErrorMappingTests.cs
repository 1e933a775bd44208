/*
 * Checks how the identity library turns rejected tokens and failing HTTP calls into status values.
 * TokenAsync yields either a random token nobody signed in for, or a real one issued through
 * IdentityStandIn.SignInAsync and then expired with ExpireAsync. The theories hand these tokens to
 * an AccountProxy service request and to the OAuth2 client's VerifyTokenAsync, then compare the
 * status's enum name with the expected string. Both classes sit in the "PlatformIdentity" xUnit
 * collection, so they never run in parallel with each other.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Auth;
using Braribex.Tellemex.Platform.Identity;
using Xunit;

namespace Braribex.Tests.PlatformIdentity
{
    [Collection("PlatformIdentity")]
    public class ErrorMappingTests
    {
        /// <summary>A token the stand-in never issued, or a signed-in one that the test expired there.</summary>
        private static async Task<string> TokenAsync(bool issuedThenExpired)
        {
            // The false branch returns a fresh GUID in "N" format, which is 32 hex digits with no
            // dashes, so no sign-in ever produced it.
            if (!issuedThenExpired)
            {
                return Guid.NewGuid().ToString("N");
            }
            // The token is issued by signing in a brand-new account and then expired. The server
            // therefore knows it but refuses it, which the second theory expects to map to
            // ExpiredToken rather than InvalidToken.
            var token = (await IdentityStandIn.SignInAsync(IdentityStandIn.NewAccountId())).ParseString("access_token");
            await IdentityStandIn.ExpireAsync(token);
            return token;
        }

        /// <summary>
        /// Through a service request, an unknown token and an expired one both give InvalidToken.
        /// VerifyTokenAsync, tested below, is what tells the two apart.
        /// </summary>
        [Theory]
        [InlineData("never-issued", "GET", "SS/api/user-identity/v1/user-id", null, "InvalidToken")]
        [InlineData("expired", "GET", "SS/api/user-identity/v1/user-id", null, "InvalidToken")]
        [InlineData("signed-in", "GET", "SS/Profiles/v2/Me", null, "NotAvailable")]
        [InlineData("signed-in", "POST", "RME/SS/api/device-profile/v1/profiles", "{\"os\":{}}", "ServerError")]
        public async Task Service_request_maps_auth_key_and_http_errors(string token, string verb, string path, string body, string expected)
        {
            // Only the label "signed-in" signs in directly. Every other label goes through
            // TokenAsync, and among those only "expired" takes the issued-then-expired path.
            var accessToken = token == "signed-in"
                ? (await IdentityStandIn.SignInAsync(IdentityStandIn.NewAccountId())).ParseString("access_token")
                : await TokenAsync(token == "expired");
            // The fallback account id is the same "any" in every row, so only the token, verb,
            // path and body differ between cases.
            var proxy = new AccountProxy().SetFallbackAccountId("any").SetFallbackAccessToken(accessToken);

            var response = await proxy.GetServiceRequest(new Uri(IdentityStandIn.Uri(path))).SetVerb(verb).SetBody(body).ProcessAsync();

            // The enum is compared by its ToString name, so the InlineData rows can hold plain
            // strings.
            Assert.Equal(expected, response.Status.ToString());
        }

        [Theory]
        [InlineData(false, "InvalidToken")]
        [InlineData(true, "ExpiredToken")]
        public async Task Verify_token_maps_the_error_code(bool issuedThenExpired, string expected)
        {
            var token = await TokenAsync(issuedThenExpired);

            var result = await OAuth2Factory.GetInstance().GetClient().VerifyTokenAsync(token);

            Assert.Equal(expected, result.Status.ToString());
        }
    }
}
