// Stand-in for the game store's app-details service that the Steam header-image cache reads
// (GET api/appdetails/?appids=N). It answers from the apps it was told (kind "steamapp", keyed by
// app id, each the app's "data" object) and from seed-diagnostics.json; an unknown id gets
// success false, like the real service. A relative header_image is made absolute on this host.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Text.Json.Nodes;

namespace Braribex.Stubs.WebServices
{
    public static partial class StandIn
    {
        static partial void MapDiagnostics(WebApplication app)
        {
            JsonObject seed = Seed("diagnostics");

            app.MapGet("/api/appdetails", (HttpContext context) =>
            {
                JsonObject result = new JsonObject();
                foreach (string appId in context.Request.Query["appids"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    JsonObject data = Kind("steamapp").TryGetValue(appId, out JsonObject told) ? told : seed["apps"]?[appId] as JsonObject;
                    if (data == null)
                    {
                        result[appId] = new JsonObject { ["success"] = false };
                        continue;
                    }
                    data = data.DeepClone().AsObject();
                    if (data["header_image"] is JsonValue image && !Uri.IsWellFormedUriString((string) image, UriKind.Absolute))
                    {
                        data["header_image"] = BaseAddress(context) + ((string) image).TrimStart('/');
                    }
                    result[appId] = new JsonObject { ["success"] = true, ["data"] = data };
                }
                return Json(result);
            });
        }
    }
}
