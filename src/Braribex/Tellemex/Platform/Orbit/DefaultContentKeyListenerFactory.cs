/*
 * Default content-key factory. It creates a listener, gives it the factory's account data, and
 * lets it answer license, public-key and wrap-key requests. Each request is read from the
 * transfer, parsed, and passed with the listener's AccountProxy to the content-key manager that
 * ContentKeyManagerFactory supplies for that proxy. The answer goes back as JSON, or as text for a
 * license. The static Do methods hold all the request logic and take the proxy as a parameter; the
 * instance overrides only pass in the listener's own proxy.
 */
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Store;
using System;
using System.Collections.Generic;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal class DefaultContentKeyListenerFactory : ContentKeyListenerFactory
    {
        public DefaultContentKeyListenerFactory(string accountId, string accountToken) : base(accountId, accountToken) { }

        public DefaultContentKeyListenerFactory(Account accountIdentity) : base(accountIdentity) { }

        protected override ContentKeyListener OnGetContentKeyListener()
        {
            // A new listener, with its own AccountProxy, is created on every call.
            var listener = new DefaultContentKeyListener();
            // Factories built from an Account pass it on. The others pass the ID and token, which
            // SetAccount skips when either is blank.
            if (AccountIdentity != null)
            {
                return listener.SetAccount(AccountIdentity);
            }
            return listener.SetAccount(AccountId, AccountToken);
        }

        public class DefaultContentKeyListener : ContentKeyListener
        {
            /// <summary>
            /// Maps server error codes of the form "400.x" to the numeric codes returned to the
            /// client. Keys must match exactly: "400.2" gives 41002, while "400.02" has no entry.
            /// </summary>
            private static readonly Dictionary<string, int> sCodeMap = new Dictionary<string, int>
            {
                    {"400.12", 42012},
                    {"400.13", 42013},
                    {"400.2", 41002},
                    {"400.8", 43008},
                    {"400.200", 43200},
                    {"400.201", 43201},
                    {"400.202", 43202},
                    {"400.203", 43203},
                    {"400.204", 43204},
                    {"400.205", 43205},
                    {"400.206", 43206},
                    {"400.207", 43207},
                    {"400.208", 43208},
                    {"400.301", 43301},
                    {"400.302", 43302},
            };

            private readonly AccountProxy _accountProxy;

            public DefaultContentKeyListener()
            {
                _accountProxy = new AccountProxy();
            }

            /// <summary>
            /// Blank or unmapped codes become 90005. For example, "400.13" gives 42013 and "500.1"
            /// gives 90005.
            /// </summary>
            private static int ParseCodeString(string codeStr)
            {
                var code = 0;
                if (string.IsNullOrWhiteSpace(codeStr) || !sCodeMap.TryGetValue(codeStr, out code))
                {
                    code = 90005;
                }
                return code;
            }

            public static void DoReceiveLicenseMessage(Server.ITransfer transfer, AccountProxy accountProxy)
            {
                var requestString = Server.ReceiveStringRequestFrom(transfer);
                try
                {
                    // A request starting with "{" is read as JSON and replaced by its appId. Any
                    // other text is used as the app ID directly.
                    if (requestString != null && requestString.StartsWith("{"))
                    {
                        requestString = JsonFactory.GetInstance().GetJsonObject(requestString).ParseString("appId");
                    }
                }
                catch (Exception e)
                {
                    // After a parse failure the warning is logged and the original request string
                    // is used unchanged as the app ID.
                    Logger.GetInstance(typeof(DefaultContentKeyListener)).Warn("failed parsing '" + requestString + "': " + e.Message
                        , "DoReceiveLicenseMessage");
                }

                var license = ContentKeyManagerFactory.GetInstance(accountProxy).GetContentKeyManager().GetLicense(requestString);

                string result1;
                string result2;

                var rawData = license.RawData;

                if (license.Status == ContentKeyManager.LicenseStatus.Ok)
                {
                    var deviceId = Vita.Core.Runtime.Platform.GetMachineId();
                    var content = JsonFactory.GetInstance().GetJsonObject(rawData)?.ParseString("encodedLicense");
                    var signature = JsonFactory.GetInstance().GetJsonObject(rawData)?.ParseString("signature");

                    // On success the first reply is the machine ID, a newline, then the
                    // encodedLicense field. If that field is missing, concatenating null adds
                    // nothing, so the reply is the ID followed by a bare newline.
                    result1 = (deviceId + "\n" + content);
                    // The second reply carries the signature, or an empty string when there is
                    // none.
                    result2 = signature ?? "";
                }
                else
                {
                    Logger.GetInstance(typeof(DefaultContentKeyListener)).Error("license status: " + license.Status, "DoReceiveLicenseMessage");
                    Logger.GetInstance(typeof(DefaultContentKeyListener)).Error("license data: " + license.RawData, "DoReceiveLicenseMessage");

                    // On failure the first reply is a JSON object with the mapped code as a string
                    // and the server's message. For example, a code of "400.8" is sent as "43008",
                    // and the second reply is empty.
                    var code = ParseCodeString(JsonFactory.GetInstance().GetJsonObject(rawData)?.ParseString("code"));
                    var message = JsonFactory.GetInstance().GetJsonObject(rawData)?.ParseString("message");
                    result1 = (JsonFactory.GetInstance().CreateJsonObject().Put("code", code.ToString()).Put("message", message).ToString());
                    result2 = string.Empty;
                }

                // Both replies are sent on every path, always in this order.
                Server.SendResponseTo(transfer, result1);
                Server.SendResponseTo(transfer, result2);
            }

            public static void DoReceivePublicKeyMessage(Server.ITransfer transfer, AccountProxy accountProxy)
            {
                var requestString = Server.ReceiveStringRequestFrom(transfer);
                // A request that is not JSON leaves id null, and it is passed to GetPublicKey as
                // is.
                var id = JsonFactory.GetInstance().GetJsonObject(requestString)?.ParseString("id");
                var publicKey = ContentKeyManagerFactory.GetInstance(accountProxy).GetContentKeyManager().GetPublicKey(id);
                var result = JsonFactory.GetInstance().CreateJsonObject().Put("publicKey", publicKey).ToString();
                Server.SendResponseTo(transfer, result);
            }

            public static void DoReceiveWrapKeyMessage(Server.ITransfer transfer, AccountProxy accountProxy)
            {
                var requestString = Server.ReceiveStringRequestFrom(transfer);
                var requestJson = JsonFactory.GetInstance().GetJsonObject(requestString);
                // Both fields are read from the same parsed object and may be null if the request
                // lacks them.
                var cid = requestJson?.ParseString("cid");
                var bid = requestJson?.ParseString("bid");
                var wrapperKey = ContentKeyManagerFactory.GetInstance(accountProxy).GetContentKeyManager().GetWrapperKey(cid, bid);
                var result = JsonFactory.GetInstance().CreateJsonObject().Put("wrappedKey", wrapperKey.Key).ToString();
                Server.SendResponseTo(transfer, result);
            }

            protected override void OnReceiveLicenseMessage(Server.ITransfer transfer)
            {
                DoReceiveLicenseMessage(transfer, _accountProxy);
            }

            protected override void OnReceivePublicKeyMessage(Server.ITransfer transfer)
            {
                DoReceivePublicKeyMessage(transfer, _accountProxy);
            }

            protected override void OnReceiveWrapKeyMessage(Server.ITransfer transfer)
            {
                DoReceiveWrapKeyMessage(transfer, _accountProxy);
            }

            protected override ContentKeyListener OnSetAccount(Account account)
            {
                // Stores the account on the proxy that every Do call for this listener receives,
                // then returns the same listener.
                _accountProxy.SetAccount(account);
                return this;
            }

            protected override ContentKeyListener OnSetAccount(string accountId, string accountToken)
            {
                // The ID and token go to the proxy as fallback values through chained setters.
                _accountProxy.SetFallbackAccountId(accountId)
                    .SetFallbackAccessToken(accountToken);
                return this;
            }
        }
    }
}
