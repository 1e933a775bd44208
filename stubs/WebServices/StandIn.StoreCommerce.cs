// Stand-in for the store commerce services (notifications, free order, partner tokens, payment,
// product metadata, quickpay, redeem promotion, search, session token, subscription dispatcher,
// subscription, concurrent seats) and for the update / net method / file list / CDN services of
// the download engine. Billing answers unpaid: no balance, no purchase, no subscription, unless a
// test tells the stand-in otherwise through the Kind("store2-...") dictionaries. Callers are known
// by their AuthKey, which must be a token put into Kind("authkey") ({"accountId"}).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Braribex.Stubs.WebServices
{
    public static partial class StandIn
    {
        /// <summary>
        /// Publishes the files of FOLDER as the content of APPID: the file list carries the MD5 and
        /// size each file has now, and the CDN serves the folder as it is at download time.
        /// </summary>
        public static void PublishApp(string appId, string folder)
        {
            JsonArray paths = new JsonArray();
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string rel = Path.GetRelativePath(folder, file).Replace('\\', '/');
                using (FileStream stream = File.OpenRead(file))
                {
                    paths.Add(new JsonObject
                    {
                        ["id"] = rel,
                        ["url"] = "/" + appId + "/" + rel,
                        ["file"] = new JsonObject { ["md5"] = Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant(), ["size"] = new FileInfo(file).Length }
                    });
                }
            }
            Kind("store2-app")[appId] = new JsonObject { ["folder"] = folder, ["paths"] = paths };
        }

        static partial void MapStoreCommerce(WebApplication app)
        {
            JsonObject seed = Seed("store2");

            // Notifications: the seeded messages that have not ended yet.
            app.MapGet("/api/vrpns/v1/messages", (HttpContext context) =>
            {
                if (AuthKeyAccount(context) == null)
                {
                    return InvalidAuthKey();
                }
                long now = NowMs();
                JsonArray messages = new JsonArray(seed["notifications"].AsArray().Where(m => (long)m["endTime"] >= now).Select(m => m.DeepClone()).ToArray());
                context.Response.Headers["Retry-After"] = "60";
                return Json(new JsonObject { ["messages"] = messages });
            });

            // Free order: only a product whose catalogue price is 0, once per account.
            app.MapPost("/api/order-entrance/v1/guest/payment/purchase/free", async (HttpContext context) =>
            {
                string accountId = AuthKeyAccount(context);
                JsonObject body = await ReadJsonAsync(context.Request);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                string productId = (string)body?["productId"];
                JsonNode product = productId == null ? null : seed["products"]?[productId];
                if (product == null || (int)product["price"] != 0)
                {
                    return ProductError(203);
                }
                JsonObject owned = Kind("store2-owned").GetOrAdd(accountId, _ => new JsonObject());
                lock (owned)
                {
                    if (owned.ContainsKey(productId))
                    {
                        return ProductError(201);
                    }
                    owned[productId] = true;
                }
                string orderId = NewToken();
                return Json(new JsonObject { ["orderEntranceId"] = NewToken(), ["orderId"] = orderId, ["shortOrderId"] = orderId.Substring(0, 8) });
            });

            // Partner tokens.
            app.MapGet("/api/thirdpartygatewayservice/v1/monitor/usertoken", (HttpContext context) =>
            {
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                string userToken = NewToken();
                Kind("store2-partner-user")[userToken] = new JsonObject { ["accountId"] = accountId };
                return Json(new JsonObject { ["userToken"] = userToken, ["expire"] = 3600 });
            });
            app.MapGet("/api/thirdpartygatewayservice/v1/monitor/servicetoken", (HttpContext context, string appId, string appSecret) =>
            {
                if (AuthKeyAccount(context) == null)
                {
                    return InvalidAuthKey();
                }
                if (appId == null || (string)seed["partnerApps"]?[appId] != appSecret)
                {
                    return Json(new JsonObject { ["code"] = "VALIDATION_ERROR", ["message"] = "invalid app secret" }, 403);
                }
                string serviceToken = NewToken();
                Kind("store2-partner-service")[serviceToken] = new JsonObject { ["appId"] = appId };
                return Json(new JsonObject { ["serviceToken"] = serviceToken, ["expire"] = 3600 });
            });
            app.MapPost("/api/thirdpartygatewayservice/v1/monitor/tokens/validate", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                if (AuthKeyAccount(context) == null)
                {
                    return InvalidAuthKey();
                }
                Kind("store2-partner-user").TryGetValue((string)body?["userToken"] ?? "", out JsonObject user);
                Kind("store2-partner-service").TryGetValue((string)body?["serviceToken"] ?? "", out JsonObject service);
                if (user == null || service == null || (string)service["appId"] != (string)body["appId"])
                {
                    return Json(new JsonObject { ["code"] = "VALIDATION_ERROR", ["message"] = "token validation failed" }, 400);
                }
                return Json(new JsonObject { ["userId"] = (string)user["accountId"] });
            });

            // Payment: an account has no PIN and no balance until a test puts a wallet
            // ({"balance","currency","pin"}) into Kind("store2-wallet").
            app.MapGet("/api/payment/v1/pin/isset", (HttpContext context) =>
            {
                string accountId = AuthKeyAccount(context);
                return accountId == null ? InvalidAuthKey() : Json(new JsonObject { ["isSet"] = Wallet(accountId)["pin"] != null });
            });
            app.MapGet("/api/payment/v1/pin/info", (HttpContext context) =>
            {
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                JsonObject wallet = Wallet(accountId);
                int retryLeft = (int?)wallet["retryLeft"] ?? 5;
                return Json(new JsonObject { ["isSet"] = wallet["pin"] != null, ["Locked"] = retryLeft <= 0, ["retryLeft"] = retryLeft });
            });
            app.MapGet("/api/payment/v1/wallet/balance", (HttpContext context) =>
            {
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                JsonObject wallet = Wallet(accountId);
                return Json(new JsonObject { ["balance"] = ((decimal?)wallet["balance"] ?? 0m).ToString(CultureInfo.InvariantCulture), ["currency"] = (string)wallet["currency"] ?? "USD" });
            });

            // Product metadata.
            app.MapGet("/api/vrproductmeta/v1/productmetas/app/{appId}", (HttpContext context, string appId) =>
            {
                if (AuthKeyAccount(context) == null)
                {
                    return InvalidAuthKey();
                }
                JsonNode meta = seed["productMetas"]?[appId];
                return meta == null ? Json(new JsonObject { ["code"] = "404", ["message"] = "no metadata" }, 404) : Json(meta.DeepClone());
            });

            MapQuickpay(app, seed);
            MapRedeem(app, seed);

            // Search autocomplete (anonymous): catalogue titles that start with the keyword.
            app.MapPost("/api/search/v1/autocomplete", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                string keyword = (string)body?["keyword"] ?? "";
                string mediaType = (string)body?["mediaType"];
                int perPage = (int?)body?["perPage"] ?? 5;
                IEnumerable<JsonNode> hits = seed["catalogue"].AsArray()
                    .Where(t => ((string)t["title"]).StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
                    .Where(t => mediaType == null || (string)t["mediaType"] == mediaType)
                    .Take(perPage);
                return Json(new JsonArray(hits.Select(t => (JsonNode)(string)t["title"]).ToArray()));
            });

            // Session token: a fresh AES key, encrypted under the caller's RSA public key.
            app.MapGet("/api/ironhide/v1/token", (HttpContext context, string app_id) =>
            {
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                string publicKey = context.Request.Headers["x-braribex-public-key"];
                if (string.IsNullOrWhiteSpace(publicKey))
                {
                    return Json(new JsonObject { ["message"] = "missing public key" }, 400);
                }
                string aesKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                byte[] encrypted;
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(publicKey);
                    encrypted = rsa.Encrypt(Encoding.UTF8.GetBytes(aesKey), RSAEncryptionPadding.Pkcs1);
                }
                string token = NewToken();
                Kind("store2-session")[token] = new JsonObject { ["accountId"] = accountId, ["appId"] = app_id ?? "", ["key"] = aesKey };
                return Json(new JsonObject { ["key"] = Convert.ToBase64String(encrypted), ["token"] = token });
            });

            MapSubscriptions(app, seed);
            MapDownload(app);
        }

        private static void MapQuickpay(WebApplication app, JsonObject seed)
        {
            const string Base = "/api/quickpay/v1";

            app.MapGet(Base + "/apikey/{appId}", (HttpContext context, string appId) =>
            {
                if (AuthKeyAccount(context) == null)
                {
                    return InvalidAuthKey();
                }
                if (!seed["quickpayApps"].AsArray().Any(a => (string)a == appId))
                {
                    return Json(new JsonObject { ["code"] = "404.001", ["message"] = "app not found" }, 404);
                }
                return Json(new JsonObject { ["apiKey"] = (string)Kind("store2-apikey").GetOrAdd(appId, _ => new JsonObject { ["apiKey"] = NewToken() })["apiKey"] });
            });

            app.MapPost(Base + "/request", async (HttpContext context) => { return await SignedQuickpayCall(context, (accountId, body) =>
            {
                string purchaseId = NewToken();
                JsonObject order = new JsonObject
                {
                    ["account"] = accountId, ["app_id"] = (string)body["app_id"], ["currency"] = (string)body["currency"],
                    ["order_id"] = NewToken(), ["paid_timestamp"] = 0, ["price"] = (string)body["price"],
                    ["purchase_id"] = purchaseId, ["status"] = "created", ["user_data"] = (string)body["user_data"] ?? ""
                };
                Kind("store2-purchase")[purchaseId] = order;
                return Json(new JsonObject { ["order_id"] = (string)order["order_id"], ["purchase_id"] = purchaseId });
            }); });

            app.MapPost(Base + "/purchase", async (HttpContext context) => { return await SignedQuickpayCall(context, (accountId, body) =>
                PayOrder(accountId, body, "store2-purchase", "purchase_id", "paid_timestamp")); });

            app.MapPost(Base + "/query", async (HttpContext context) => { return await SignedQuickpayCall(context, (accountId, body) =>
            {
                JsonObject order = OwnOrder("store2-purchase", (string)body["purchase_id"], accountId);
                return order == null ? Json(new JsonObject { ["code"] = "404.002", ["message"] = "purchase not found" }, 404) : Json(PublicCopy(order));
            }); });

            app.MapGet(Base + "/purchase/list", (HttpContext context, string app_id, string status, int from, int size) =>
            {
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                List<JsonObject> all = Kind("store2-purchase").Values
                    .Where(o => (string)o["account"] == accountId && (string)o["app_id"] == app_id && (status == "unknown" || (string)o["status"] == status))
                    .OrderBy(o => (string)o["purchase_id"], StringComparer.Ordinal).ToList();
                List<JsonObject> page = all.Skip(from).Take(size).ToList();
                return Json(new JsonObject
                {
                    ["purchases"] = new JsonArray(page.Select(o => (JsonNode)PublicCopy(o)).ToArray()),
                    ["from"] = from, ["to"] = from + page.Count - 1, ["total"] = all.Count
                });
            });

            app.MapPost(Base + "/requestsubscription", async (HttpContext context) => { return await SignedQuickpayCall(context, (accountId, body) =>
            {
                // A plan's price comes from the seed; without a plan the order names its price.
                string planPrice = (string)seed["quickpayPlans"]?[(string)body["plan_id"] ?? ""];
                string price = planPrice ?? (string)body["price"];
                if (price == null || (body["plan_id"] != null && planPrice == null))
                {
                    return Json(new JsonObject { ["code"] = "400.101", ["message"] = "unknown plan or price" }, 400);
                }
                string subscriptionId = NewToken();
                JsonObject order = new JsonObject
                {
                    ["account"] = accountId, ["app_id"] = (string)body["app_id"], ["currency"] = (string)body["currency"] ?? "USD",
                    ["charge_period"] = body["charge_period"]?.DeepClone() ?? new JsonObject { ["time_type"] = "month", ["value"] = 1 },
                    ["free_trial_period"] = body["free_trial_period"]?.DeepClone() ?? new JsonObject { ["time_type"] = "day", ["value"] = 0 },
                    ["number_of_charge_period"] = (int?)body["number_of_charge_period"] ?? 1, ["order_id"] = NewToken(),
                    ["plan_id"] = (string)body["plan_id"] ?? "", ["plan_name"] = (string)body["plan_id"] ?? "", ["price"] = price,
                    ["subscribed_timestamp"] = 0, ["subscription_id"] = subscriptionId, ["status"] = "created"
                };
                Kind("store2-qp-subscription")[subscriptionId] = order;
                return Json(new JsonObject { ["order_id"] = (string)order["order_id"], ["subscription_id"] = subscriptionId });
            }); });

            app.MapPost(Base + "/subscribe", async (HttpContext context) => { return await SignedQuickpayCall(context, (accountId, body) =>
                PayOrder(accountId, body, "store2-qp-subscription", "subscription_id", "subscribed_timestamp")); });

            app.MapPost(Base + "/querysubscription", async (HttpContext context) => { return await SignedQuickpayCall(context, (accountId, body) =>
            {
                string subscriptionId = (string)body["subscription_id"];
                IEnumerable<JsonObject> orders = Kind("store2-qp-subscription").Values
                    .Where(o => (string)o["account"] == accountId && (string)o["app_id"] == (string)body["app_id"] && (subscriptionId == null || (string)o["subscription_id"] == subscriptionId));
                return Json(new JsonArray(orders.Select(o => (JsonNode)PublicCopy(o)).ToArray()));
            }); });

            app.MapPost(Base + "/cancelsubscription", async (HttpContext context) => { return await SignedQuickpayCall(context, (accountId, body) =>
            {
                JsonObject order = OwnOrder("store2-qp-subscription", (string)body["subscription_id"], accountId);
                if (order == null)
                {
                    return Json(new JsonObject { ["code"] = "404.003", ["message"] = "subscription not found" }, 404);
                }
                lock (order)
                {
                    order["status"] = (string)order["status"] == "success" ? "non-renewing" : "expired";
                }
                return Json(new JsonObject());
            }); });
        }

        private static void MapRedeem(WebApplication app, JsonObject seed)
        {
            const string Base = "/api/oculusredeem/v1/registration";

            app.MapGet(Base + "/check/s/{serial}/t/{type}/c/{country}", (HttpContext context, string serial, string type, string country) =>
            {
                if (AuthKeyAccount(context) == null)
                {
                    return InvalidAuthKey();
                }
                return Json(new JsonObject { ["isRegistered"] = Kind("store2-redeem").ContainsKey(type + "/" + serial) });
            });

            app.MapPost(Base + "/register", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                string status = RegisterHeadset(seed, accountId, body, out string code);
                // An already registered headset gets an empty answer.
                return status == "ISSUED" ? Json(new JsonObject { ["redeemCode"] = code })
                    : status == "CREATED" ? Results.Content("", "application/json")
                    : Json(new JsonObject { ["code"] = status, ["message"] = "not eligible" }, 403);
            });

            app.MapPost(Base + "/multiregister", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                JsonObject info = body?["deviceInfo"]?.AsObject();
                JsonArray registrations = new JsonArray();
                foreach (JsonNode device in info?["devices"]?.AsArray() ?? new JsonArray())
                {
                    JsonObject one = device.DeepClone().AsObject();
                    one["email"] = (string)info["email"];
                    one["country"] = (string)info["country"];
                    string status = RegisterHeadset(seed, accountId, one, out string code);
                    registrations.Add(new JsonObject { ["redeem"] = code ?? "", ["hmdSN"] = (string)device["hmdSN"], ["deviceType"] = (string)device["deviceType"], ["status"] = status });
                }
                return Json(new JsonObject { ["registrations"] = registrations });
            });

            app.MapGet("/api/redeem/v2/codes", (HttpContext context, string redeemCode) =>
            {
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                bool held = Kind("store2-redeem").Values.Any(r => (string)r["redeemCode"] == redeemCode && (string)r["accountId"] == accountId);
                return Json(new JsonObject { ["codes"] = held ? new JsonArray(new JsonObject { ["redeemCode"] = redeemCode }) : new JsonArray() });
            });
        }

        private static void MapSubscriptions(WebApplication app, JsonObject seed)
        {
            const string Dispatch = "/api/subscription-dispatch/v1";

            app.MapGet(Dispatch + "/group/name/{name}", (string name) =>
            {
                string groupId = (string)seed["subscriptionGroups"]?[name];
                return groupId == null ? Json(new JsonObject { ["message"] = "no such group" }, 404) : Json(new JsonObject { ["groupId"] = groupId });
            });

            app.MapPost(Dispatch + "/planlist", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                IEnumerable<JsonNode> plans = seed["subscriptionPlans"]?[(string)body?["groupId"] ?? ""]?.AsArray() ?? new JsonArray();
                int from = (int?)body?["from"] ?? 0;
                int size = (int?)body?["size"] ?? 10;
                return Json(new JsonObject { ["subscriptionPlans"] = new JsonArray(plans.Skip(from).Take(size).Select(p => (JsonNode)new JsonObject { ["planId"] = (string)p }).ToArray()) });
            });

            // Apps chosen under a plan: only while the account holds an active subscription to it.
            app.MapPost(Dispatch + "/userapp/getapps", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                JsonArray result = new JsonArray();
                foreach (JsonNode plan in body?["planIds"]?.AsArray() ?? new JsonArray())
                {
                    JsonObject subscriber = ActiveSubscriber(accountId, s => (string)s["planId"] == (string)plan);
                    result.Add(new JsonObject
                    {
                        ["planId"] = (string)plan,
                        ["chosenApps"] = new JsonArray(ChosenApps(accountId).Where(c => subscriber != null && (string)c["planId"] == (string)plan)
                            .Select(c => (JsonNode)new JsonObject { ["appId"] = (string)c["appId"] }).ToArray())
                    });
                }
                return Json(result);
            });

            // Subscribers: what a test put into Kind("store2-subscriber")[accountId]
            // ({"subscribers":[...]}); none otherwise.
            app.MapGet("/api/subscription-dispatch/v2/subscriber", (HttpContext context) =>
            {
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                return Json(new JsonObject { ["subscribers"] = Subscribers(accountId).DeepClone() });
            });

            app.MapGet(Dispatch + "/infinity/user/selection", (HttpContext context, string appIds, string groupId) =>
            {
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                HashSet<string> wanted = new HashSet<string>((appIds ?? "").Split(','));
                return Json(new JsonObject { ["apps"] = new JsonArray(ChosenApps(accountId).Where(c => wanted.Contains((string)c["appId"]) && (string)c["groupId"] == groupId).Select(c => c.DeepClone()).ToArray()) });
            });

            app.MapGet(Dispatch + "/infinity/user/groupapp/search", (HttpContext context, string groupId, int from, int size) =>
            {
                if (AuthKeyAccount(context) == null)
                {
                    return InvalidAuthKey();
                }
                JsonArray apps = seed["groupApps"]?[groupId ?? ""]?.AsArray() ?? new JsonArray();
                return Json(new JsonObject
                {
                    ["total"] = apps.Count, ["from"] = from, ["size"] = size,
                    ["groupApps"] = new JsonArray(apps.Skip(from).Take(size).Select(a => (JsonNode)new JsonObject { ["appId"] = (string)a }).ToArray())
                });
            });

            app.MapPost(Dispatch + "/infinity/user/select", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                string planId = (string)body?["planId"];
                JsonObject subscriber = ActiveSubscriber(accountId, s => (string)s["planId"] == planId);
                if (subscriber == null)
                {
                    return Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["code"] = "400.201", ["message"] = "no active subscription" }) }, 403);
                }
                string groupId = (string)subscriber["groupId"];
                JsonArray groupApps = seed["groupApps"]?[groupId ?? ""]?.AsArray() ?? new JsonArray();
                JsonArray chosen = ChosenApps(accountId);
                JsonObject answer = new JsonObject { ["success"] = new JsonArray(), ["fail"] = new JsonArray(), ["duplicate"] = new JsonArray(), ["appNotInPlan"] = new JsonArray() };
                lock (chosen)
                {
                    foreach (string appId in (body["appIds"]?.AsArray() ?? new JsonArray()).Select(a => (string)a))
                    {
                        string bucket = !groupApps.Any(a => (string)a == appId) ? "appNotInPlan"
                            : chosen.Any(c => (string)c["appId"] == appId) ? "duplicate" : "success";
                        if (bucket == "success")
                        {
                            chosen.Add(new JsonObject { ["appId"] = appId, ["groupId"] = groupId, ["planId"] = planId, ["chosenTms"] = NowMs(), ["effectiveEnd"] = (long?)subscriber["dateExpiration"] ?? 0 });
                        }
                        answer[bucket].AsArray().Add(appId);
                    }
                }
                return Json(answer);
            });

            // Concurrent seats: an active subscription holds at most seatLimit apps at once.
            app.MapGet("/api/drm/v1/u/concurrent/check/{appId}", (HttpContext context, string appId) =>
            {
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                if (ActiveSubscriber(accountId, s => true) == null)
                {
                    return Json(new JsonObject { ["code"] = "400.201", ["message"] = "no active subscription" }, 403);
                }
                JsonObject seats = Kind("store2-seat").GetOrAdd(accountId, _ => new JsonObject { ["apps"] = new JsonArray() });
                lock (seats)
                {
                    JsonArray apps = seats["apps"].AsArray();
                    if (!apps.Any(a => (string)a == appId))
                    {
                        if (apps.Count >= ((int?)seed["seatLimit"] ?? 1))
                        {
                            return Json(new JsonObject { ["code"] = "400.205", ["message"] = "concurrent apps exceed limit." }, 403);
                        }
                        apps.Add(appId);
                    }
                }
                return Json(new JsonObject());
            });
        }

        private static void MapDownload(WebApplication app)
        {
            // Update v3: the published app, for an account that owns it (Kind("store2-owned")).
            app.MapPost("/api/update/v3/download", async (HttpContext context) =>
            {
                JsonObject body = await ReadJsonAsync(context.Request);
                string accountId = AuthKeyAccount(context);
                if (accountId == null)
                {
                    return InvalidAuthKey();
                }
                string appId = (string)body?["appId"];
                if (appId == null || !Kind("store2-app").TryGetValue(appId, out JsonObject published))
                {
                    return Json(new JsonObject { ["message"] = "app not found" }, 404);
                }
                if (!(Kind("store2-owned").TryGetValue(accountId, out JsonObject owned) && owned.ContainsKey(appId)))
                {
                    return Json(new JsonObject { ["message"] = "app not owned" }, 403);
                }
                long totalSize = published["paths"].AsArray().Sum(p => (long)p["file"]["size"]);
                return Json(new JsonObject { ["downloadInfo"] = new JsonArray(new JsonObject { ["appId"] = appId, ["filesUrl"] = "/api/store2/files/" + appId, ["totalSize"] = totalSize }) });
            });

            app.MapGet("/api/netmethod/v2/{client}", (HttpContext context, string client) =>
            {
                if (AuthKeyAccount(context) == null)
                {
                    return InvalidAuthKey();
                }
                return Json(new JsonObject
                {
                    ["bi_tag"] = client,
                    ["parallel"] = 2,
                    ["methods"] = new JsonArray(new JsonObject { ["method"] = "cdn", ["priority"] = 10, ["target"] = BaseAddress(context) + "cdn" })
                });
            });

            app.MapGet("/api/store2/files/{appId}", (HttpContext context, string appId) =>
            {
                if (AuthKeyAccount(context) == null)
                {
                    return InvalidAuthKey();
                }
                return Kind("store2-app").TryGetValue(appId, out JsonObject published)
                    ? Json(new JsonObject { ["method"] = new JsonObject { ["http"] = new JsonObject { ["paths"] = published["paths"].DeepClone() } } })
                    : Json(new JsonObject { ["message"] = "app not found" }, 404);
            });

            // CDN: the published folder's files as they are now, with range support. Each request
            // is noted in Kind("store2-cdn-log"). A request for the range a test put in
            // Kind("store2-cdn-hold")[appId] ({"range"}) waits until the test removes the entry.
            app.MapGet("/cdn/{appId}/{**path}", async (HttpContext context, string appId, string path) =>
            {
                if (!Kind("store2-app").TryGetValue(appId, out JsonObject published))
                {
                    return Results.NotFound();
                }
                string folder = Path.GetFullPath((string)published["folder"]) + Path.DirectorySeparatorChar;
                string file = Path.GetFullPath(Path.Combine(folder, path));
                if (!file.StartsWith(folder, StringComparison.Ordinal) || !File.Exists(file))
                {
                    return Results.NotFound();
                }
                Kind("store2-cdn-log")[NewToken()] = new JsonObject { ["appId"] = appId, ["path"] = path, ["range"] = context.Request.Headers.Range.ToString() };
                while (Kind("store2-cdn-hold").TryGetValue(appId, out JsonObject hold) && (string)hold["range"] == context.Request.Headers.Range.ToString() && !context.RequestAborted.IsCancellationRequested)
                {
                    await Task.Delay(20);
                }
                return Results.File(File.ReadAllBytes(file), "application/octet-stream", enableRangeProcessing: true);
            });
        }

        private static IResult ProductError(int status)
        {
            return Json(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["extraInfo"] = new JsonObject { ["productErrorInfos"] = new JsonArray(new JsonObject { ["status"] = status }) } }) }, 403);
        }

        private static JsonObject Wallet(string accountId)
        {
            return Kind("store2-wallet").TryGetValue(accountId, out JsonObject wallet) ? wallet : new JsonObject();
        }

        /// <summary>
        /// Pays a created order (purchase or subscription) from the wallet: success or failure,
        /// stamped with the time on success. A settled order is answered as it stands.
        /// </summary>
        private static IResult PayOrder(string accountId, JsonObject body, string kind, string idKey, string stampKey)
        {
            JsonObject order = OwnOrder(kind, (string)body[idKey], accountId);
            if (order == null)
            {
                return Json(new JsonObject { ["code"] = "404.002", ["message"] = "order not found" }, 404);
            }
            lock (order)
            {
                if ((string)order["status"] == "created")
                {
                    order["status"] = ChargeWallet(accountId, (string)order["price"], (string)body["pincode"]) ? "success" : "failure";
                    order[stampKey] = (string)order["status"] == "success" ? NowMs() : 0;
                }
                return Json(PublicCopy(order));
            }
        }

        /// <summary>
        /// Takes PRICE from the account's wallet. False without a wallet, with too small a balance,
        /// or with a wrong PIN when one is set (each wrong PIN uses up a retry).
        /// </summary>
        private static bool ChargeWallet(string accountId, string price, string pinCode)
        {
            if (!Kind("store2-wallet").TryGetValue(accountId, out JsonObject wallet))
            {
                return false;
            }
            lock (wallet)
            {
                if (wallet["pin"] != null)
                {
                    int retryLeft = (int?)wallet["retryLeft"] ?? 5;
                    if (retryLeft <= 0 || (string)wallet["pin"] != pinCode)
                    {
                        wallet["retryLeft"] = Math.Max(0, retryLeft - 1);
                        return false;
                    }
                    wallet["retryLeft"] = 5;
                }
                decimal cost = decimal.Parse(price ?? "0", CultureInfo.InvariantCulture);
                decimal balance = (decimal?)wallet["balance"] ?? 0m;
                if (cost > balance)
                {
                    return false;
                }
                wallet["balance"] = balance - cost;
                return true;
            }
        }

        /// <summary>
        /// Runs a signed quickpay call: checks the AuthKey and the X-BRARIBEX-Hash of the body
        /// (salt + SHA1(apiKey + body + salt), Base64) against the app's key.
        /// </summary>
        private static async Task<IResult> SignedQuickpayCall(HttpContext context, Func<string, JsonObject, IResult> handle)
        {
            string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            string accountId = AuthKeyAccount(context);
            if (accountId == null)
            {
                return InvalidAuthKey();
            }
            JsonObject json;
            try
            {
                json = JsonNode.Parse(body) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                json = null;
            }
            string appId = (string)json?["app_id"];
            if (appId == null || !Kind("store2-apikey").TryGetValue(appId, out JsonObject key) || !QuickpaySignatureMatches((string)key["apiKey"], body, context.Request.Headers["X-BRARIBEX-Hash"]))
            {
                return Json(new JsonObject { ["code"] = "400.100", ["message"] = "invalid signature" }, 403);
            }
            return handle(accountId, json);
        }

        private static bool QuickpaySignatureMatches(string apiKey, string body, string header)
        {
            try
            {
                byte[] raw = Convert.FromBase64String(header ?? "");
                if (raw.Length <= 20)
                {
                    return false;
                }
                string salt = Encoding.ASCII.GetString(raw, 0, raw.Length - 20);
                byte[] digest = SHA1.HashData(Encoding.UTF8.GetBytes(apiKey + body + salt));
                return raw.Skip(raw.Length - 20).SequenceEqual(digest);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static JsonObject OwnOrder(string kind, string id, string accountId)
        {
            return id != null && Kind(kind).TryGetValue(id, out JsonObject entry) && (string)entry["account"] == accountId ? entry : null;
        }

        private static JsonObject PublicCopy(JsonObject order)
        {
            JsonObject copy = order.DeepClone().AsObject();
            copy.Remove("account");
            return copy;
        }

        /// <summary>
        /// Registers one headset: ISSUED with a new code, CREATED when already registered, or
        /// UNKNOWN-DEVICE for a type the promotion does not cover.
        /// </summary>
        private static string RegisterHeadset(JsonObject seed, string accountId, JsonObject device, out string code)
        {
            code = null;
            string type = (string)device?["deviceType"];
            string serial = (string)device?["hmdSN"];
            if (string.IsNullOrWhiteSpace(serial) || !seed["redeemDeviceTypes"].AsArray().Any(t => (string)t == type))
            {
                return "UNKNOWN-DEVICE";
            }
            string newCode = NewToken().Substring(0, 16).ToUpperInvariant();
            JsonObject entry = Kind("store2-redeem").GetOrAdd(type + "/" + serial, _ => new JsonObject { ["accountId"] = accountId, ["redeemCode"] = newCode, ["email"] = (string)device["email"] });
            if ((string)entry["redeemCode"] != newCode)
            {
                return "CREATED";
            }
            code = newCode;
            return "ISSUED";
        }

        private static JsonArray Subscribers(string accountId)
        {
            return Kind("store2-subscriber").TryGetValue(accountId, out JsonObject entry) ? entry["subscribers"]?.AsArray() ?? new JsonArray() : new JsonArray();
        }

        /// <summary>An ACTIVE subscriber entry of the account that has not expired, or null.</summary>
        private static JsonObject ActiveSubscriber(string accountId, Func<JsonObject, bool> match)
        {
            long now = NowMs();
            return Subscribers(accountId).Select(s => s.AsObject())
                .FirstOrDefault(s => (string)s["userStatusV2"] == "ACTIVE" && ((long?)s["dateExpiration"] ?? 0) > now && match(s));
        }

        private static JsonArray ChosenApps(string accountId)
        {
            return Kind("store2-chosen").GetOrAdd(accountId, _ => new JsonObject { ["apps"] = new JsonArray() })["apps"].AsArray();
        }
    }
}
