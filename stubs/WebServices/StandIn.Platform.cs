// Stand-in for the platform's small services: events upload, notification channels, GeoIP,
// country by address, network time, ad clicks and the partner (Utomik) application catalogue.
// It keeps what it is told (events, ad clicks) and answers from that and from seed-platform.json;
// the channel list takes a token of the sign-in stand-in (StandIn.Identity.cs) as AuthKey.
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Text.Json.Nodes;

namespace Braribex.Stubs.WebServices
{
    public static partial class StandIn
    {
        static partial void MapPlatform(WebApplication app)
        {
            JsonObject seed = Seed("platform");

            app.MapPost("/api/event/v1/events", async (HttpContext context) =>
            {
                JsonObject received = await ReadJsonAsync(context.Request);
                if (received == null || string.IsNullOrWhiteSpace((string) received["category"]) ||
                    string.IsNullOrWhiteSpace((string) received["client_id"]) || received["params"] is not JsonObject)
                {
                    return Json(new JsonObject { ["message"] = "category, client_id and params are required" }, 400);
                }
                string id = NewToken();
                Kind("event")[id] = received;
                return Json(new JsonObject { ["id"] = id }, 201);
            });

            app.MapPost("/api/notification-push/v1/channels", async (HttpContext context) =>
            {
                JsonObject received = await ReadJsonAsync(context.Request);
                string clientType = (string) received?["client_type"] ?? "";
                return WithAccount(context.Request, accountId =>
                {
                    Kind("notification-request")[NewToken()] = new JsonObject { ["account_id"] = accountId, ["client_type"] = clientType };
                    return seed["channels"]?[clientType] is JsonArray channels
                        ? Json(new JsonObject { ["channels"] = channels.DeepClone() })
                        : Json(new JsonObject { ["message"] = "Unknown client type: " + clientType }, 400);
                });
            });

            app.MapGet("/api/whoami/v1/ip", (HttpContext context) =>
            {
                string ip = context.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "";
                JsonNode known = seed["geoip"]?[ip];
                return Json(new JsonObject
                {
                    ["rip"] = ip,
                    ["rcty"] = (string) known?["rcty"] ?? "",
                    ["rrgn"] = (string) known?["rrgn"] ?? "",
                    ["rnw"] = (string) known?["rnw"] ?? ""
                });
            });

            app.MapGet("/api/whichcountry/v1/headeronly", (HttpContext context) =>
            {
                string ip = context.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "";
                string country = (string) seed["geoip"]?[ip]?["country"];
                if (country != null)
                {
                    context.Response.Headers["X-BRARIBEX-Request-Country-Code"] = country;
                }
                return Results.NoContent();
            });

            app.MapGet("/api/whattime/v1/json", () =>
            {
                decimal seconds = NowMs() / 1000m;
                return Json(new JsonObject
                {
                    ["unixdecimal"] = seconds,
                    ["unixtime"] = seconds.ToString("0", CultureInfo.InvariantCulture)
                });
            });

            app.MapPost("/api/adservice/v1/freeadd/{adsAppId}", (HttpContext context, string adsAppId) =>
            {
                if (seed["ads"] is not JsonArray ads || !ads.Any(ad => (string) ad == adsAppId))
                {
                    return Json(new JsonObject { ["message"] = "Unknown ad: " + adsAppId }, 400);
                }
                Kind("adclick")[NewToken()] = new JsonObject
                {
                    ["ad"] = adsAppId,
                    ["fromappid"] = (string) context.Request.Query["fromappid"],
                    ["frompid"] = (string) context.Request.Query["frompid"]
                };
                return Json(new JsonObject { ["result"] = "ok" });
            });

            app.MapGet("/partner/utomik/v1/applications", () =>
            {
                return seed["utomik_applications"] is JsonArray apps
                    ? Json(apps.DeepClone())
                    : Results.NotFound();
            });
        }
    }
}
