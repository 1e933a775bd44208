// Stand-in for the maker's sign-in and account services used by Tellemex.Platform.Auth/.Identity:
// OAuth2 authorize (a login form), token (code and refresh grants), verify-token, logout, user id,
// account metadata, account profiles (v1 and v2) and device profiles. It keeps the accounts it
// signed in, the tokens it issued and the profiles posted to it, and answers from that and from
// seed-identity.json. Every AuthKey call answers 400 {"message":"Invalid auth key"} for a token it
// never issued and 400 "Expired auth key" for one past its expiry (POST /standin/expire-token
// expires a token now); a missing record is 404, a record it cannot store is 500.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using System.Text.Json.Nodes;

namespace Braribex.Stubs.WebServices
{
    public static partial class StandIn
    {
        static partial void MapIdentity(WebApplication app)
        {
            JsonObject seed = Seed("identity");
            long expiresIn = (long?)seed["expiresIn"] ?? 3600;
            string defaultScope = (string)seed["scope"] ?? "birthday email";

            app.MapGet("/SS/api/gateway/v1/desktop/infinity", (HttpRequest request) => Authorize(request, seed));
            app.MapGet("/SS/Services/OAuth/Authorize", (HttpRequest request) => Authorize(request, seed));

            app.MapPost("/SS/Services/OAuth/Token", async (HttpRequest request) =>
            {
                var form = QueryHelpers.ParseQuery(await new System.IO.StreamReader(request.Body).ReadToEndAsync());
                Func<string, string> field = key => form.TryGetValue(key, out var value) ? value.ToString() : "";
                string grant = field("grant_type");
                JsonObject grantRecord = null;
                if (grant == "authorization_code" && !Kind("code").TryRemove(field("code"), out grantRecord)
                    || grant == "refresh_token" && !Kind("refresh").TryRemove(field("refresh_token"), out grantRecord))
                {
                    return Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Unknown or used " + grant }, 400);
                }
                if (grantRecord == null)
                {
                    return Json(new JsonObject { ["error"] = "unsupported_grant_type", ["error_description"] = "Unsupported grant: " + grant }, 400);
                }
                string accountId = (string)grantRecord["account_id"];
                string accessToken = NewToken(), refreshToken = NewToken();
                Kind("token")[accessToken] = new JsonObject { ["account_id"] = accountId, ["expires"] = NowMs() + expiresIn * 1000 };
                // The store's services know the caller by the same auth key.
                Kind("authkey")[accessToken] = new JsonObject { ["accountId"] = accountId };
                Kind("refresh")[refreshToken] = new JsonObject { ["account_id"] = accountId };
                return Json(new JsonObject
                {
                    ["access_token"] = accessToken, ["refresh_token"] = refreshToken, ["expires_in"] = expiresIn, ["token_type"] = "Bearer",
                    ["scope"] = field("scope") == "" ? defaultScope : field("scope"), ["account_id"] = accountId
                });
            });

            app.MapGet("/SS/api/oauth/v2/verify-token", (HttpRequest request) => WithAccount(request, accountId =>
                Json(new JsonObject { ["account_id"] = accountId, ["expires_in"] = ((long)Kind("token")[request.Headers["AuthKey"]]["expires"] - NowMs()) / 1000 })));

            app.MapPost("/standin/expire-token", (HttpRequest request) =>
            {
                if (!Kind("token").TryGetValue(request.Headers["AuthKey"].ToString(), out JsonObject token))
                {
                    return Results.NotFound();
                }
                token["expires"] = NowMs();
                return Results.NoContent();
            });

            app.MapGet("/logout", (HttpRequest request) =>
                string.IsNullOrEmpty(request.Query["redirect_url"]) ? Results.BadRequest() : Results.Redirect(request.Query["redirect_url"]));

            app.MapGet("/SS/api/user-identity/v1/user-id", (HttpRequest request) => WithAccount(request, accountId =>
                Json(new JsonObject { ["userId"] = (string)SignedInAccount(accountId, seed)["userId"] })));

            app.MapGet("/SS/Services/Accounts/v2/Me/Metadata", (HttpContext context) => WithAccount(context.Request, accountId =>
            {
                string self = BaseAddress(context);
                return Json(new JsonObject
                {
                    ["avatarService"] = new JsonObject { ["uri"] = self + "avatar/", ["webUri"] = self },
                    ["profileService"] = new JsonObject { ["uri"] = self + "SS/", ["webUri"] = self },
                    ["service"] = new JsonObject { ["uri"] = self, ["webUri"] = self }
                });
            }));

            app.MapGet("/SS/Profiles/v2/Me", (HttpRequest request) => WithAccount(request, accountId => Profile(accountId, seed, null)));
            app.MapGet("/SS/Profiles/v3/Me", (HttpRequest request) => WithAccount(request, accountId => Profile(accountId, seed, request.Query["fields"])));
            app.MapPost("/SS/Profiles/v3/Me", async (HttpRequest request) =>
            {
                JsonObject profile = await ReadJsonAsync(request);
                return WithAccount(request, accountId =>
                {
                    Kind("profile")[accountId] = profile ?? throw new ArgumentException("Profile is not a JSON object");
                    return Json(profile.DeepClone());
                });
            });

            app.MapGet("/RME/SS/api/device-profile/v1/profiles", (HttpRequest request) => WithAccount(request, accountId =>
                Json(new JsonObject { ["profiles"] = new JsonArray(DeviceProfiles(accountId).Select(pair => pair.Value.DeepClone()).ToArray()) })));
            app.MapPost("/RME/SS/api/device-profile/v1/profiles", async (HttpRequest request) =>
            {
                JsonObject profile = await ReadJsonAsync(request);
                return WithAccount(request, accountId =>
                {
                    // Keyed by the machine id: a profile without one cannot be stored (500).
                    DeviceProfiles(accountId)[(string)profile["os"]?["id"]] = profile;
                    return Results.Ok();
                });
            });
        }

        /// <summary>The login page; submitted with an account (any id; seeded ones keep their data) it signs in and redirects with a code.</summary>
        private static IResult Authorize(HttpRequest request, JsonObject seed)
        {
            string redirect = request.Query["redirection_url"];
            string account = request.Query["account"];
            if (string.IsNullOrEmpty(redirect))
            {
                return Results.BadRequest();
            }
            if (string.IsNullOrEmpty(account))
            {
                return Results.Content("<html><body><form method=\"get\"><input type=\"hidden\" name=\"redirection_url\" value=\""
                    + System.Net.WebUtility.HtmlEncode(redirect) + "\"/>Account <input name=\"account\"/><input type=\"submit\" value=\"Sign in\"/></form></body></html>", "text/html");
            }
            SignedInAccount(account, seed);
            string code = NewToken();
            Kind("code")[code] = new JsonObject { ["account_id"] = account };
            return Results.Redirect(redirect.TrimEnd('/') + "/?code=" + code);
        }

        private static JsonObject SignedInAccount(string accountId, JsonObject seed)
        {
            return Kind("account").GetOrAdd(accountId, id =>
                seed["accounts"]?[id]?.DeepClone() as JsonObject ?? new JsonObject { ["userId"] = NewToken() });
        }

        /// <summary>Runs ANSWER with the account of the request's AuthKey, or answers the AuthKey error.</summary>
        private static IResult WithAccount(HttpRequest request, Func<string, IResult> answer)
        {
            if (!Kind("token").TryGetValue(request.Headers["AuthKey"].ToString(), out JsonObject token))
            {
                return Json(new JsonObject { ["code"] = 4003004, ["message"] = "Invalid auth key" }, 400);
            }
            if ((long)token["expires"] <= NowMs())
            {
                return Json(new JsonObject { ["code"] = 4003010, ["message"] = "Expired auth key", ["ErrorString"] = "Your token has expired, please login again." }, 400);
            }
            return answer((string)token["account_id"]);
        }

        /// <summary>The account's posted (else seeded) profile with its id, limited to FIELDS when given; 404 when it has none.</summary>
        private static IResult Profile(string accountId, JsonObject seed, string fields)
        {
            JsonObject stored = Kind("profile").TryGetValue(accountId, out JsonObject posted) ? posted : SignedInAccount(accountId, seed)["profile"] as JsonObject;
            if (stored == null)
            {
                return Json(new JsonObject { ["message"] = "No profile for this account" }, 404);
            }
            JsonObject profile = (JsonObject)stored.DeepClone();
            profile["id"] = accountId;
            if (!string.IsNullOrEmpty(fields))
            {
                foreach (string key in profile.Select(pair => pair.Key).Except(fields.Split(',')).ToList())
                {
                    profile.Remove(key);
                }
            }
            return Json(profile);
        }

        private static JsonObject DeviceProfiles(string accountId)
        {
            return Kind("device-profiles").GetOrAdd(accountId, _ => new JsonObject());
        }
    }
}
