/*
 * Answers the DLC-readiness request for a parent app. It reports, for each descendant sub-app,
 * whether the account holds a license for it, and whether the parent itself is in the account's
 * chosen subscription app list. The factory binds a new listener to an Account or to an id and
 * token pair, stored in the listener's own AccountProxy. The static handler takes the proxy as a
 * parameter so the legacy DLC listener can call it with an account from its data provider.
 */
using System.Collections.Generic;
using System.Linq;
using Braribex.Vita.Core.Json;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Store;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal class DefaultUserDlcListenerFactory : UserDlcListenerFactory
    {
        public DefaultUserDlcListenerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultUserDlcListenerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        protected override UserDlcListener OnGetUserDlcListener()
        {
            var listener = new DefaultUserDlcListener();
            return AccountIdentity != null ? listener.SetAccount(AccountIdentity) : listener.SetAccount(AccountId, AccountToken);
        }

        public class DefaultUserDlcListener : UserDlcListener
        {
            private readonly AccountProxy _accountProxy;

            public DefaultUserDlcListener()
            {
                _accountProxy = new AccountProxy();
            }

            public static void DoReceiveGetDlcIsReadyMessage(Server.ITransfer transfer, AccountProxy accountProxy)
            {
                var request = Server.ReceiveStringRequestFrom(transfer);
                // A body that isn't a JSON object or that lacks parent_app_id yields null here and
                // is answered with 50011.
                var jsonString = JsonFactory.GetInstance().GetJsonObject(request)?.ParseString("parent_app_id");
                if (string.IsNullOrWhiteSpace(jsonString))
                {
                    Server.SendResponseTo(transfer, JsonFactory.GetInstance().CreateJsonObject().Put("statusCode", 50011).Put("message", "Can not find parent_app_id").ToString());
                    return;
                }

                var contentLicensingInfos = ContentLicensingManagerV2Factory.GetInstance(accountProxy).GetContentLicensingManager().LoadContentLicensingList(ContentLicensingManagerV2.SyncType.UseCache);
                var subAppLicensedSet = new HashSet<string>();
                foreach (var info in contentLicensingInfos)
                {
                    // The set gathers every licensed entry that has some parent app, whatever that
                    // parent is; the descendant list below narrows the reply to children of the
                    // requested parent. Null entries and entries without a parent are skipped.
                    if (info == null || string.IsNullOrWhiteSpace(info.AppParent) || subAppLicensedSet.Contains(info.AppId))
                    {
                        continue;
                    }

                    subAppLicensedSet.Add(info.AppId);
                }
                var subAppIds = ContentDescendantManagerFactory.GetInstance(accountProxy).GetContentDescendantManager().LoadContentDescendant(jsonString).SubAppList;
                var subAppObjs = JsonFactory.GetInstance().CreateJsonArray();
                // Example: licensed entries A (parent P) and C (no parent) give the set {A};
                // descendants A, B and a blank id under P produce dlcs
                // [{appId:A,isAvailable:true},{appId:B,isAvailable:false}], with the blank id
                // dropped.
                foreach (var subAppId in subAppIds)
                {
                    if (string.IsNullOrWhiteSpace(subAppId))
                    {
                        continue;
                    }
                    var isAvailable = subAppLicensedSet.Contains(subAppId);
                    var subApp = JsonFactory.GetInstance().CreateJsonObject().Put("appId", subAppId).Put("isAvailable", isAvailable);
                    subAppObjs.Append(subApp);
                }
                
                var chosenAppListObj = SubscriptionDispatcherFactory.GetInstance(accountProxy).GetSubscriptionDispatcher().GetChosenAppList();
                // isContentSubscribed is the string "true" or "false", not a JSON boolean, and the
                // whole result is serialized into the outer message field as a nested string.
                string message = JsonFactory.GetInstance().CreateJsonObject().Put("isContentSubscribed",chosenAppListObj.AppList.Contains(jsonString) ? "true" : "false").Put("dlcs", subAppObjs).ToString();
                Server.SendResponseTo(transfer, JsonFactory.GetInstance().CreateJsonObject().Put("statusCode", 0).Put("message", message).ToString());
            }

            protected override void OnReceiveGetDlcIsReadyMessage(Server.ITransfer transfer)
            {
                DoReceiveGetDlcIsReadyMessage(transfer, _accountProxy);
            }

            protected override UserDlcListener OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            protected override UserDlcListener OnSetAccount(string accountId, string accountToken)
            {
                // The id and token become fallbacks on the proxy rather than a bound Account.
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }
        }
    }
}
