// Stand-in for the store content services (country settings, installs, DRM policy and licence,
// user apps, CMS, updates, playtime, payment, usopp, client profile, SDK consent, friends).
// The licence server here always refuses (403, not owner): it signs nothing and hands out no
// wrapped key. Data comes from seed-store1.json and from what callers post.
// Test-only endpoints: POST /stand-in/faults {"accountId","status"} makes that account's calls answer that status;
// POST /stand-in/store1/{kind}/{id} keeps a record (kinds: owned, install, friend, request).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Braribex.Stubs.WebServices
{
    public static partial class StandIn
    {
        private static readonly Lazy<JsonObject> s_contentSeed = new Lazy<JsonObject>(() => Seed("store1"));

        private static JsonObject ContentSeed => s_contentSeed.Value;

        private static JsonObject SeedApp(string appId)
        {
            return appId == null ? null : ContentSeed["apps"]?[appId] as JsonObject;
        }

        /// <summary>The account behind the AuthKey header, or the error reply to give.</summary>
        private static IResult Caller(HttpContext context, out string accountId)
        {
            accountId = AuthKeyAccount(context);
            return accountId == null ? InvalidAuthKey() : Fault(accountId);
        }

        private static IResult Fault(string id)
        {
            if (id != null && Kind("fault").TryGetValue(id, out JsonObject fault))
            {
                return Json(new JsonObject { ["message"] = "fault set by caller" }, (int)fault["status"]);
            }
            return null;
        }

        private static IEnumerable<JsonObject> Records(string kind, string accountId)
        {
            return Kind("store1-" + kind).Values.Where(r => (string)r["accountId"] == accountId);
        }

        private static JsonArray ToArray(IEnumerable<JsonNode> nodes)
        {
            return new JsonArray(nodes.Select(n => n?.DeepClone()).ToArray());
        }

        /// <summary>Decrypts a playtime body with the AES key behind an ironhide session token (StandIn.StoreCommerce.cs issues it).</summary>
        private static JsonObject OpenSession(HttpContext context, JsonObject body)
        {
            string token = context.Request.Headers["X-BRARIBEX-OP-Token"].ToString();
            if (string.IsNullOrEmpty(token) || !Kind("store2-session").TryGetValue(token, out JsonObject session))
            {
                return null;
            }
            try
            {
                string keyText = (string)session["key"];
                using Aes aes = Aes.Create();
                aes.Key = Convert.FromBase64String(keyText);
                aes.IV = Encoding.ASCII.GetBytes(keyText).Take(16).ToArray();
                byte[] plain = aes.DecryptCbc(Convert.FromBase64String((string)body?["data"]), aes.IV);
                return JsonNode.Parse(Encoding.UTF8.GetString(plain)) as JsonObject;
            }
            catch (Exception)
            {
                return null;
            }
        }

        static partial void MapStoreContent(WebApplication app)
        {
            app.MapPost("/stand-in/faults", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                Kind("fault")[(string)body["accountId"]] = new JsonObject { ["status"] = (int)body["status"] };
                return Results.Ok();
            });

            app.MapPost("/stand-in/store1/{kind}/{id}", async (HttpContext context, string kind, string id) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                if (body == null)
                {
                    return Results.BadRequest();
                }
                Kind("store1-" + kind)[id] = body;
                return Results.Ok();
            });

            MapCountrySettings(app);
            MapContentAndLicences(app);
            MapPlaytime(app);
            MapConsent(app);
            MapFriends(app);
        }

        private static void MapCountrySettings(WebApplication app)
        {
            app.MapGet("/api/cntysettings/v1/cnty/list", () =>
                Json(new JsonObject { ["cl"] = ContentSeed["countries"]?["cl"]?.DeepClone() ?? new JsonArray() }));

            app.MapGet("/api/cntysettings/v1/cntynames/", () =>
                Json(ContentSeed["countries"]?["names"]?.DeepClone() ?? new JsonObject()));

            app.MapPost("/api/cntysettings/v1/register", async (HttpContext context) =>
            {
                IResult refused = Caller(context, out string accountId);
                if (refused != null)
                {
                    return refused;
                }
                JsonObject body = await ReadJsonAsync(context.Request);
                string country = (string)body?["country"];
                JsonArray supported = ContentSeed["countries"]?["cl"] as JsonArray;
                if (country == null || supported == null || !supported.Any(c => (string)c == country))
                {
                    return Json(new JsonObject { ["name"] = "not found" }, 400);
                }
                Kind("store1-country")[accountId] = new JsonObject { ["accountId"] = accountId, ["c"] = country };
                return Json(new JsonObject { ["c"] = country });
            });

            // Usopp: a package version is end of life when the seed lists it so.
            app.MapGet("/api/usopp/v1/package/{name}/{version}/iseol", (string name, string version) =>
            {
                if (ContentSeed["packages"]?[name] is not JsonObject package)
                {
                    return Results.NotFound();
                }
                bool eol = (package["eol"] as JsonArray)?.Any(v => (string)v == version) == true;
                return Json(new JsonObject { ["data"] = new JsonObject { ["isEndOfLife"] = eol } });
            });

            // Client profile tags from the platform the client reports.
            app.MapPost("/api/dmvr/v1/profile-tag", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                string platform = (string)body?["platform"];
                string version = (string)body?["version"];
                string bits = (string)body?["osBits"];
                if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(bits))
                {
                    return Results.BadRequest();
                }
                string os = platform != "Win32NT" ? platform.ToLowerInvariant()
                    : version == "6.1" ? "win7" : version == "6.2" || version == "6.3" ? "win8" : "win10";
                return Json(new JsonObject { ["ecTags"] = new JsonArray("os:" + os, "osbits:" + bits) });
            });
        }

        private static void MapContentAndLicences(WebApplication app)
        {
            // Install seats of the caller.
            app.MapGet("/api/installs/v1/u/installs", (HttpContext context, string appId) =>
            {
                IResult refused = Caller(context, out string accountId);
                return refused ?? Json(new JsonObject
                {
                    ["items"] = ToArray(Records("install", accountId).Where(r => (string)r["appId"] == appId))
                });
            });

            app.MapDelete("/api/installs/v1/users/{user}/installs/{installId}", (HttpContext context, string user, string installId) =>
            {
                IResult refused = Caller(context, out string accountId);
                if (refused != null)
                {
                    return refused;
                }
                var seats = Kind("store1-install");
                if (!seats.TryGetValue(installId, out JsonObject seat) || (string)seat["accountId"] != accountId)
                {
                    return Results.NotFound();
                }
                seats.TryRemove(installId, out _);
                return Results.Ok();
            });

            // DRM policy: the app's public key (made here once per app); licence and wrapped key refused.
            app.MapGet("/api/policy/v1/apps/{appId}/key", (HttpContext context, string appId) =>
            {
                IResult refused = Caller(context, out _);
                if (refused != null)
                {
                    return refused;
                }
                if (SeedApp(appId) == null)
                {
                    return Results.NotFound();
                }
                JsonObject key = Kind("store1-appkey").GetOrAdd(appId, _ =>
                {
                    using RSA rsa = RSA.Create(2048);
                    return new JsonObject { ["publicKey"] = rsa.ExportSubjectPublicKeyInfoPem() };
                });
                return Json(new JsonObject { ["publicKey"] = (string)key["publicKey"] });
            });

            foreach (string path in new[] { "/api/drm/v1/u/license", "/api/policy/v1/apps/getwk" })
            {
                app.MapPost(path, (HttpContext context) =>
                {
                    IResult refused = Caller(context, out _);
                    return refused ?? Json(new JsonObject { ["code"] = "400.200", ["message"] = "no permission, not owner." }, 403);
                });
            }

            // Licences: the apps the caller owns (posted as kind "owned").
            app.MapGet("/api/userapps/v1/u/appidlist", (HttpContext context) =>
            {
                IResult refused = Caller(context, out string accountId);
                return refused ?? Json(ToArray(Records("owned", accountId).Where(r => r["beta"] == null)
                    .Select(r => { JsonObject o = (JsonObject)r.DeepClone(); o.Remove("accountId"); return o; })));
            });

            app.MapGet("/api/cms-user/v1/user/apps", (HttpContext context) =>
            {
                IResult refused = Caller(context, out string accountId);
                return refused ?? Json(new JsonObject
                {
                    ["apps"] = ToArray(Records("owned", accountId).Where(r => r["beta"] != null)
                        .Select(r => new JsonObject { ["app_id"] = (string)r["appId"], ["update_time"] = (long)r["createdDate"] }))
                });
            });

            foreach (string action in new[] { "hide", "unhide" })
            {
                app.MapPost("/api/userapps/v1/app/{appId}/" + action, (HttpContext context, string appId) =>
                {
                    IResult refused = Caller(context, out string accountId);
                    if (refused != null)
                    {
                        return refused;
                    }
                    JsonObject owned = Records("owned", accountId).FirstOrDefault(r => (string)r["appId"] == appId);
                    if (owned == null)
                    {
                        return Results.NotFound();
                    }
                    owned["isHidden"] = action == "hide";
                    return Results.Ok();
                });
            }

            // CMS (anonymous): DLC ids, metadata, store channels.
            app.MapPost("/api/cms/v4/apps/dlc_list", async (HttpContext context) =>
            {
                string parent = (string)(await ReadJsonAsync(context.Request))?["parent_app_id"];
                if (SeedApp(parent) == null)
                {
                    return Results.NotFound();
                }
                var ids = ContentSeed["apps"].AsObject().Where(a => (string)a.Value["parent"] == parent).Select(a => (JsonNode)a.Key);
                return Json(new JsonObject { ["head"] = new JsonObject { ["ids"] = new JsonArray(ids.ToArray()) } });
            });

            foreach (string path in new[] { "/api/cms/v4/products/a/content", "/api/cms/v3/private-beta/app/a" })
            {
                app.MapPost(path, async (HttpContext context) =>
                {
                    JsonObject body = await ReadJsonAsync(context.Request);
                    var contents = AppsOf(body).Select(a =>
                    {
                        JsonObject seed = SeedApp(a);
                        return new JsonObject
                        {
                            ["id"] = a,
                            ["title"] = seed["title"]?.DeepClone(),
                            ["author"] = seed["author"]?.DeepClone(),
                            ["thumbnails"] = seed["thumbnails"]?.DeepClone(),
                            ["hw_matrix"] = seed["hw_matrix"]?.DeepClone()
                        };
                    });
                    return Json(new JsonObject { ["contents"] = new JsonArray(contents.ToArray()) });
                });
            }

            app.MapPost("/api/cms/v4/products/a/all", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                var apps = AppsOf(body).Select(a => (JsonNode)new JsonObject { ["id"] = a, ["extra_docs"] = StoresDoc(a) });
                return Json(new JsonObject { ["contents"] = new JsonArray(new JsonObject { ["apps"] = new JsonArray(apps.ToArray()) }) });
            });

            app.MapPost("/api/cms-app/v3/private-beta/app/a", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                var contents = AppsOf(body).Select(a => (JsonNode)new JsonObject { ["id"] = a, ["extra_docs"] = StoresDoc(a) });
                return Json(new JsonObject { ["contents"] = new JsonArray(contents.ToArray()) });
            });

            // Updates: v2 notices for the caller's owned apps, at the versions the caller names (else 0).
            app.MapPost("/api/update/v2/u/notices/full", async (HttpContext context) =>
            {
                IResult refused = Caller(context, out string accountId);
                if (refused != null)
                {
                    return refused;
                }
                JsonObject body = await ReadJsonAsync(context.Request);
                var named = (body?["appVersions"] as JsonArray ?? new JsonArray())
                    .ToDictionary(v => (string)v["appId"], v => long.Parse(v["versionId"]?.ToString() ?? "0"));
                var infos = new JsonArray();
                foreach (string appId in Records("owned", accountId).Select(r => (string)r["appId"]).Distinct())
                {
                    JsonObject seed = SeedApp(appId);
                    if (seed != null && (long)seed["versionId"] > named.GetValueOrDefault(appId))
                    {
                        infos.Add(new JsonObject
                        {
                            ["appId"] = appId, ["action"] = "update", ["versionId"] = (long)seed["versionId"],
                            ["filesUrl"] = BaseAddress(context) + "files/" + appId + "/" + (long)seed["versionId"],
                            ["dlcs"] = new JsonArray()
                        });
                    }
                }
                return Json(new JsonObject { ["checkedTime"] = NowMs(), ["updateInfos"] = infos });
            });

            app.MapPost("/api/update/v3/check", async (HttpContext context) =>
            {
                IResult refused = Caller(context, out string accountId);
                if (refused != null)
                {
                    return refused;
                }
                JsonObject body = await ReadJsonAsync(context.Request);
                int.TryParse((string)body?["nextPageToken"], out int start);
                var owned = Records("owned", accountId).Where(r => SeedApp((string)r["appId"]) != null)
                    .OrderBy(r => (string)r["appId"]).ToList();
                var page = owned.Skip(start).Take(2).Select(r =>
                {
                    JsonObject seed = SeedApp((string)r["appId"]);
                    return (JsonNode)new JsonObject
                    {
                        ["appId"] = (string)r["appId"], ["action"] = "install", ["parentId"] = (string)seed["parent"] ?? "",
                        ["totalSize"] = (long)seed["totalSize"], ["maxPathLength"] = (long)seed["maxPathLength"],
                        ["maxFileSize"] = (long)seed["maxFileSize"], ["versionId"] = (long)seed["versionId"],
                        ["createTime"] = (long)r["createdDate"], ["expireTime"] = r["expireDate"]?.DeepClone() ?? 0, ["os"] = "win"
                    };
                });
                JsonObject reply = new JsonObject { ["checkedTime"] = NowMs(), ["updateInfos"] = new JsonArray(page.ToArray()) };
                if (start + 2 < owned.Count)
                {
                    reply["nextPageToken"] = (start + 2).ToString();
                }
                return Json(reply);
            });

            // Payment: a purchase of a seeded free offer gives a purchase URL (unpaid until paid).
            app.MapPost("/api/payment/v1/purchase", async (HttpContext context) =>
            {
                IResult refused = Caller(context, out string accountId);
                if (refused != null)
                {
                    return refused;
                }
                JsonObject body = await ReadJsonAsync(context.Request);
                string offerId = (string)body?["offerId"];
                JsonObject offer = offerId == null ? null : ContentSeed["offers"]?[offerId] as JsonObject;
                if (offer == null || (string)offer["productId"] != (string)body["productId"])
                {
                    return Json(new JsonObject { ["code"] = 40000, ["message"] = "invalid offer" }, 400);
                }
                string purchaseId = NewToken();
                Kind("store1-purchase")[purchaseId] = new JsonObject { ["accountId"] = accountId, ["offerId"] = offerId, ["paid"] = false };
                return Json(new JsonObject { ["purchaseURL"] = BaseAddress(context) + "pay/" + purchaseId });
            });
        }

        private static IEnumerable<string> AppsOf(JsonObject body)
        {
            return (body?["app_ids"] as JsonArray ?? new JsonArray()).Select(a => (string)a).Where(a => SeedApp(a) != null);
        }

        private static JsonArray StoresDoc(string appId)
        {
            var attributes = (SeedApp(appId)["stores"] as JsonArray ?? new JsonArray())
                .Select(s => (JsonNode)new JsonObject { ["key"] = (string)s, ["value"] = 1 });
            return new JsonArray(new JsonObject { ["key"] = "stores", ["attributes"] = new JsonArray(attributes.ToArray()) });
        }

        private static void MapPlaytime(WebApplication app)
        {
            // v1 (optimusprime): snake_case records.
            app.MapGet("/api/optimusprime/v1/lastplaytime", (HttpContext context, string app_id) =>
            {
                IResult refused = Caller(context, out string accountId);
                return refused ?? Json(ToArray(Records("playtime", accountId).Where(r => (string)r["appId"] == app_id)
                    .OrderByDescending(r => (long)r["endTime"]).Take(1)
                    .Select(r => new JsonObject { ["app_id"] = (string)r["appId"], ["start_time"] = (long)r["startTime"], ["end_time"] = (long)r["endTime"] })));
            });

            app.MapPost("/api/optimusprime/v1/playtime", async (HttpContext context) =>
                await KeepPlaytime(context, "play_time_list", "app_id", "start_time", "end_time", "machine_id"));

            app.MapPost("/api/playtime/v1/playtime/vr", async (HttpContext context) =>
                await KeepPlaytime(context, "playTimeList", "appId", "startTime", "endTime", "machineId"));

            app.MapGet("/api/playtime/v1/lastplaytime/vr", (HttpContext context, string appId) =>
            {
                IResult refused = Caller(context, out string accountId);
                if (refused != null)
                {
                    return refused;
                }
                JsonObject last = Records("playtime", accountId).Where(r => (string)r["appId"] == appId)
                    .OrderByDescending(r => (long)r["endTime"]).FirstOrDefault();
                if (last == null)
                {
                    return Results.NotFound();
                }
                JsonObject reply = (JsonObject)last.DeepClone();
                reply.Remove("accountId");
                return Json(reply);
            });

            // v2 heartbeats.
            app.MapGet("/api/playtime/v1/heartBeat/vr", (HttpContext context, string appId, string machineId) =>
            {
                IResult refused = Caller(context, out string accountId);
                if (refused != null)
                {
                    return refused;
                }
                if (!Kind("store1-heartbeat").TryGetValue(accountId + "|" + appId + "|" + machineId, out JsonObject beat))
                {
                    return Results.NotFound();
                }
                long ttl = Math.Max(0, ((long)beat["until"] - NowMs()) / 1000);
                return ttl > 0 ? Json(new JsonObject { ["ttl"] = ttl }) : Results.NotFound();
            });

            foreach (string path in new[] { "/api/playtime/v1/heartBeat/vr", "/api/playtime/v1/stopHeartBeat/vr" })
            {
                bool keep = path.Contains("/heartBeat/");
                app.MapPost(path, async (HttpContext context) =>
                {
                    IResult refused = Caller(context, out string accountId);
                    if (refused != null)
                    {
                        return refused;
                    }
                    JsonObject beat = OpenSession(context, await ReadJsonAsync(context.Request));
                    if (beat == null)
                    {
                        return Json(new JsonObject { ["message"] = "invalid session" }, 400);
                    }
                    string key = accountId + "|" + (string)beat["appId"] + "|" + (string)beat["machineId"];
                    if (!keep)
                    {
                        Kind("store1-heartbeat").TryRemove(key, out _);
                        return Results.Ok();
                    }
                    int ttl = ContentSeed["heartBeatTtlInSec"]?.GetValue<int>() ?? 60;
                    Kind("store1-heartbeat")[key] = new JsonObject { ["until"] = NowMs() + ttl * 1000L };
                    return Json(new JsonObject { ["ttl"] = ttl });
                });
            }
        }

        private static async System.Threading.Tasks.Task<IResult> KeepPlaytime(HttpContext context, string listKey, string appKey, string startKey, string endKey, string machineKey)
        {
            IResult refused = Caller(context, out string accountId);
            if (refused != null)
            {
                return refused;
            }
            JsonObject report = OpenSession(context, await ReadJsonAsync(context.Request));
            if (report?[listKey] is not JsonArray list)
            {
                return Json(new JsonObject { ["code"] = 400, ["message"] = "invalid session" }, 400);
            }
            foreach (JsonNode item in list)
            {
                Kind("store1-playtime")[NewToken()] = new JsonObject
                {
                    ["accountId"] = accountId, ["appId"] = (string)item[appKey], ["startTime"] = (long)item[startKey],
                    ["endTime"] = (long)item[endKey], ["machineId"] = (string)report[machineKey]
                };
            }
            return Results.Ok();
        }

        private static void MapConsent(WebApplication app)
        {
            app.MapMethods("/api/sdk-consent-elements/v1/elements", new[] { "GET", "HEAD" }, (HttpContext context) =>
            {
                string form = (ContentSeed["consentForm"] ?? new JsonObject()).ToJsonString();
                context.Response.Headers["x-consent-hash"] = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(form))).ToLowerInvariant();
                return Results.Content(form, "application/json");
            });

            app.MapGet("/api/sdk-consent-svc/v1/app-titles/vid/{appId}/vs/{key}", (HttpContext context, string appId, string key) =>
            {
                IResult refused = ConsentCaller(context, appId, key, out _, out JsonObject seed);
                if (refused != null)
                {
                    return refused;
                }
                return seed["titles"] is JsonArray titles ? Json(new JsonObject { ["titles"] = titles.DeepClone() }) : Results.NoContent();
            });

            app.MapGet("/api/sdk-consent-svc/v1/forms/vid/{appId}/vs/{key}", (HttpContext context, string appId, string key, string c) =>
            {
                IResult refused = ConsentCaller(context, appId, key, out string accountId, out _);
                if (refused != null)
                {
                    return refused;
                }
                string[] ids = (c ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                if (ids.Any(id => !ConsentElementIds().Contains(id)))
                {
                    return Json(new JsonObject { ["message"] = "unknown capability" }, 400);
                }
                Kind("store1-consent").TryGetValue(accountId + "|" + appId, out JsonObject answers);
                var elements = ids.Where(id => answers?[id] != null)
                    .Select(id => (JsonNode)new JsonObject { ["capability"] = id, ["answer"] = (string)answers[id] });
                return Json(new JsonObject { ["elements"] = new JsonArray(elements.ToArray()) });
            });

            app.MapPost("/api/sdk-consent-svc/v1/answers", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                string appId = (string)body?["vid"];
                IResult refused = ConsentCaller(context, appId, (string)body?["vs"], out string accountId, out _);
                if (refused != null)
                {
                    return refused;
                }
                JsonObject answers = Kind("store1-consent").GetOrAdd(accountId + "|" + appId, _ => new JsonObject());
                foreach (JsonNode answer in body["answers"] as JsonArray ?? new JsonArray())
                {
                    if (!ConsentElementIds().Contains((string)answer["capability"]))
                    {
                        return Json(new JsonObject { ["message"] = "unknown capability" }, 400);
                    }
                    answers[(string)answer["capability"]] = (string)answer["answer"];
                }
                return Results.Ok();
            });
        }

        private static IResult ConsentCaller(HttpContext context, string appId, string key, out string accountId, out JsonObject seed)
        {
            seed = SeedApp(appId);
            IResult refused = Caller(context, out accountId);
            if (refused != null)
            {
                return refused;
            }
            if (seed == null || (string)seed["consentKey"] != key)
            {
                return Json(new JsonObject { ["message"] = "invalid app id or key" }, 403);
            }
            return null;
        }

        private static HashSet<string> ConsentElementIds()
        {
            return new HashSet<string>((ContentSeed["consentForm"]?["groups"] as JsonArray ?? new JsonArray())
                .SelectMany(g => g["elements"] as JsonArray ?? new JsonArray()).Select(e => (string)e["id"]));
        }

        private static void MapFriends(WebApplication app)
        {
            const string api = "/api/friend/v1/";

            app.MapGet(api + "friends", (HttpContext context, string appId) =>
            {
                IResult refused = Caller(context, out string me);
                return refused ?? Json(new JsonObject { ["anchor"] = -1, ["friends"] = ToArray(FriendsOf(me).Select(Profile)) });
            });

            app.MapGet(api + "users", (HttpContext context, string keyword) =>
            {
                IResult refused = Caller(context, out string me);
                if (refused != null)
                {
                    return refused;
                }
                var friends = FriendsOf(me).ToHashSet();
                var users = Users().Where(u => u != me && Profile(u)["username"].ToString().Contains(keyword ?? "", StringComparison.OrdinalIgnoreCase))
                    .Select(u => { JsonObject p = Profile(u); p["isFriend"] = friends.Contains(u); return (JsonNode)p; });
                return Json(new JsonObject { ["anchor"] = -1, ["users"] = new JsonArray(users.ToArray()) });
            });

            app.MapGet(api + "profile", (HttpContext context) =>
            {
                IResult refused = Caller(context, out string me);
                return refused ?? Json(Profile(me));
            });

            app.MapGet(api + "profile/{publicId}", (HttpContext context, string publicId) =>
            {
                IResult refused = Caller(context, out _);
                return refused ?? (Users().Contains(publicId) ? Json(Profile(publicId)) : Results.NoContent());
            });

            app.MapGet(api + "requests", (HttpContext context, string status, string type) =>
            {
                IResult refused = Caller(context, out string me);
                return refused ?? Json(new JsonObject { ["anchor"] = -1, ["requests"] = ToArray(RequestsTo(me, status, type).Select(EventOf)) });
            });

            app.MapGet(api + "count/request", (HttpContext context, string status, string type) =>
            {
                IResult refused = Caller(context, out string me);
                return refused ?? Json(new JsonObject { ["count"] = RequestsTo(me, status, type).Count() });
            });

            app.MapPut(api + "requests", async (HttpContext context) =>
            {
                IResult refused = Caller(context, out string me);
                if (refused != null)
                {
                    return refused;
                }
                JsonObject body = await ReadJsonAsync(context.Request);
                foreach (JsonNode id in body?["ids"] as JsonArray ?? new JsonArray())
                {
                    if (Kind("store1-request").TryGetValue((string)id, out JsonObject request) && (string)request["to"] == me)
                    {
                        request["status"] = (string)body["status"];
                    }
                }
                return Results.Ok();
            });

            app.MapPost(api + "friend-request/send/{publicId}", (HttpContext context, string publicId) =>
            {
                IResult refused = Caller(context, out string me);
                if (refused != null)
                {
                    return refused;
                }
                if (!Users().Contains(publicId))
                {
                    return Results.NoContent();
                }
                string conflict = publicId == me ? "40901" : FriendsOf(me).Contains(publicId) ? "40907"
                    : PendingRequest(me, publicId) != null ? "40905" : PendingRequest(publicId, me) != null ? "40906" : null;
                if (conflict != null)
                {
                    return Json(new JsonObject { ["code"] = conflict }, 409);
                }
                string id = NewToken();
                Kind("store1-request")[id] = new JsonObject
                {
                    ["id"] = id, ["type"] = "friendRequest", ["status"] = "unread", ["from"] = me, ["to"] = publicId, ["data"] = new JsonObject()
                };
                return Results.Json(new { id }, statusCode: 201);
            });

            app.MapPut(api + "friend-request/accept/{publicId}", (HttpContext context, string publicId) =>
            {
                IResult refused = Caller(context, out string me);
                if (refused != null)
                {
                    return refused;
                }
                JsonObject request = PendingRequest(publicId, me);
                if (request == null)
                {
                    return Results.NoContent();
                }
                Kind("store1-request").TryRemove((string)request["id"], out _);
                Kind("store1-friend")[string.Join("|", new[] { me, publicId }.OrderBy(x => x, StringComparer.Ordinal))] =
                    new JsonObject { ["a"] = me, ["b"] = publicId };
                return Results.Ok();
            });

            app.MapDelete(api + "friend-request/reject/{publicId}", (HttpContext context, string publicId) =>
            {
                IResult refused = Caller(context, out string me);
                if (refused != null)
                {
                    return refused;
                }
                JsonObject request = PendingRequest(publicId, me);
                return request != null && Kind("store1-request").TryRemove((string)request["id"], out _) ? Results.Ok() : Results.NoContent();
            });

            app.MapDelete(api + "friend/{publicId}", (HttpContext context, string publicId) =>
            {
                IResult refused = Caller(context, out string me);
                if (refused != null)
                {
                    return refused;
                }
                string key = string.Join("|", new[] { me, publicId }.OrderBy(x => x, StringComparer.Ordinal));
                return Kind("store1-friend").TryRemove(key, out _) ? Results.Ok() : Results.NoContent();
            });
        }

        /// <summary>Known users: the seed's and every account that holds an auth key.</summary>
        private static HashSet<string> Users()
        {
            var users = new HashSet<string>((ContentSeed["users"] as JsonObject ?? new JsonObject()).Select(u => u.Key));
            users.UnionWith(Kind("authkey").Values.Select(a => (string)a["accountId"]));
            return users;
        }

        private static IEnumerable<string> FriendsOf(string me)
        {
            return Kind("store1-friend").Values.Where(f => (string)f["a"] == me || (string)f["b"] == me)
                .Select(f => (string)f["a"] == me ? (string)f["b"] : (string)f["a"]);
        }

        private static JsonObject Profile(string publicId)
        {
            JsonObject seed = ContentSeed["users"]?[publicId] as JsonObject;
            return new JsonObject
            {
                ["publicId"] = publicId,
                ["username"] = (string)seed?["username"] ?? publicId,
                ["avatar"] = (string)seed?["avatar"] ?? "https://images.invalid/avatar/" + publicId + ".png",
                ["friendCount"] = FriendsOf(publicId).Count()
            };
        }

        private static JsonObject PendingRequest(string from, string to)
        {
            return Kind("store1-request").Values.FirstOrDefault(r => (string)r["from"] == from && (string)r["to"] == to && (string)r["type"] == "friendRequest");
        }

        private static IEnumerable<JsonObject> RequestsTo(string me, string status, string type)
        {
            string[] statuses = string.IsNullOrEmpty(status) ? null : status.Split(',');
            return Kind("store1-request").Values.Where(r => (string)r["to"] == me
                && (statuses == null || statuses.Contains((string)r["status"])) && (type == null || (string)r["type"] == type));
        }

        private static JsonObject EventOf(JsonObject request)
        {
            JsonObject from = Profile((string)request["from"]);
            return new JsonObject
            {
                ["id"] = (string)request["id"], ["type"] = (string)request["type"], ["status"] = (string)request["status"],
                ["publicId"] = (string)from["publicId"], ["username"] = (string)from["username"], ["avatar"] = (string)from["avatar"],
                ["data"] = request["data"]?.DeepClone()
            };
        }
    }
}
