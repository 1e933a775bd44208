// Stand-in for the maker's web services (sign-in, store, events, ...), which can't be had here.
// A plain stand-in for sign-in and a small working replacement for the rest: it keeps what it is
// told and answers from that and from the seed files beside it (seed-*.json). Each part of the
// library adds its endpoints in its own file (StandIn.<Part>.cs). It binds to 127.0.0.1 only.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Braribex.Stubs.WebServices
{
    public static partial class StandIn
    {
        /// <summary>The service names that the country-settings lookup hands out.</summary>
        private static readonly string[] CountryServiceNames =
        {
            "cms", "drm", "policy", "installs", "userapps", "update", "gamification", "friend", "payment", "consent",
            "subscription", "notification", "file", "thirdparty", "quickpay"
        };

        /// <summary>What the stand-in was told, by kind (e.g. "account", "profile"), then by id.</summary>
        public static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, JsonObject>> Store =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, JsonObject>>();

        public static ConcurrentDictionary<string, JsonObject> Kind(string kind)
        {
            return Store.GetOrAdd(kind, _ => new ConcurrentDictionary<string, JsonObject>());
        }

        /// <summary>Reads seed-NAME.json beside the stand-in.</summary>
        public static JsonObject Seed(string name)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "seed-" + name + ".json");
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject();
        }

        public static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public static string NewToken()
        {
            return Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        public static async Task<JsonObject> ReadJsonAsync(HttpRequest request)
        {
            string body = await new StreamReader(request.Body).ReadToEndAsync();
            try
            {
                return string.IsNullOrWhiteSpace(body) ? new JsonObject() : JsonNode.Parse(body) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static IResult Json(JsonNode json, int status = 200)
        {
            return Results.Content(json.ToJsonString(), "application/json", null, status);
        }

        /// <summary>Starts the stand-in on the given address (port 0: a free one) and returns it running.</summary>
        public static async Task<WebApplication> StartAsync(string url = "http://127.0.0.1:0")
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            WebApplication app = builder.Build();

            app.MapGet("/api/cntysettings/v1/find/{accountId}", (HttpContext context, string accountId) =>
            {
                string self = BaseAddress(context);
                // The country that the account registered (StandIn.StoreContent.cs), else US, with its currency from the seed.
                string country = Kind("store1-country").TryGetValue(accountId, out JsonObject registered) ? (string)registered["c"] : "US";
                JsonObject settings = new JsonObject { ["c"] = country, ["defaultLocale"] = "en-US", ["currency"] = ContentSeed["countries"]?["currency"]?[country]?.ToJsonString() };
                foreach (string name in CountryServiceNames)
                {
                    settings[name] = self;
                }
                return Json(settings);
            });

            MapIdentity(app);
            MapStoreContent(app);
            MapStoreCommerce(app);
            MapPlatform(app);
            MapDiagnostics(app);

            await app.StartAsync();
            return app;
        }

        /// <summary>The account of the caller's AuthKey (issued at sign-in or by a test), or null.</summary>
        public static string AuthKeyAccount(HttpContext context)
        {
            string token = context.Request.Headers["AuthKey"].ToString();
            return !string.IsNullOrWhiteSpace(token) && Kind("authkey").TryGetValue(token, out JsonObject entry) ? (string)entry["accountId"] : null;
        }

        public static IResult InvalidAuthKey()
        {
            return Json(new JsonObject { ["message"] = "Invalid auth key" }, 400);
        }

        public static string BaseAddress(HttpContext context)
        {
            return context.Request.Scheme + "://" + context.Request.Host + "/";
        }

        static partial void MapIdentity(WebApplication app);

        static partial void MapStoreContent(WebApplication app);

        static partial void MapStoreCommerce(WebApplication app);

        static partial void MapPlatform(WebApplication app);

        static partial void MapDiagnostics(WebApplication app);

        public static async Task Main(string[] args)
        {
            string url = args.FirstOrDefault() ?? "http://127.0.0.1:0";
            WebApplication app = await StartAsync(url);
            Console.WriteLine("Web services stand-in listening on " + string.Join(", ", app.Urls));
            await app.WaitForShutdownAsync();
        }
    }
}
