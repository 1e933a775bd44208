/*
 * Builds partner listeners that answer two partner requests on behalf of an account. The factory
 * creates a DefaultPartnerListener and binds it either to a full Account or to an id and token
 * pair, and both routes end in the listener's own AccountProxy. The static Do methods hold the
 * request logic and take the proxy as an argument, so the legacy partner listener can reuse them
 * with an account from its data provider, while the instance overrides pass the listener's own
 * proxy.
 */
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Store;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal class DefaultPartnerListenerFactory : PartnerListenerFactory
    {
        public DefaultPartnerListenerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultPartnerListenerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        protected override PartnerListener OnGetPartnerListener()
        {
            var listener = new DefaultPartnerListener();
            // A full Account identity takes precedence; the id and token are used only when
            // AccountIdentity is null.
            return AccountIdentity != null ? listener.SetAccount(AccountIdentity) : listener.SetAccount(AccountId, AccountToken);
        }

        public class DefaultPartnerListener : PartnerListener
        {
            /// <summary>
            /// Each listener has its own proxy, filled by OnSetAccount and passed to every handler.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            public DefaultPartnerListener()
            {
                _accountProxy = new AccountProxy();
            }

            public static void DoReceiveGetUserTokenIsReadyMessage(Server.ITransfer transfer, AccountProxy accountProxy)
            {
                // Readiness check: the reply is the same bytes the request carried.
                var result = Server.ReceiveByteArrayRequestFrom(transfer);
                Server.SendResponseTo(transfer, result);
            }

            public static void DoReceiveGetUserTokenMessage(Server.ITransfer transfer, AccountProxy accountProxy)
            {
                var request = Server.ReceiveStringRequestFrom(transfer);
                // If the body isn't a JSON object, jsonObject is null and appId ends up null,
                // which takes the 50001 branch below, so later uses of jsonObject never see null.
                var jsonObject = JsonFactory.GetInstance().GetJsonObject(request);
                var appId = jsonObject?.ParseString("appId");
                // Checks run in a fixed order and the first failure decides the code: missing
                // appId 50001, wrong token type 50011, failed lookup 50003, unusable token 50009.
                if (string.IsNullOrWhiteSpace(appId))
                {
                    Server.SendResponseTo(transfer, JsonFactory.GetInstance().CreateJsonObject()
                        .Put("statusCode", 50001)
                        .Put("message", "")
                        .ToString());
                    return;
                }
                var tokenType = jsonObject.ParseString("tokenType");
                // Only a tokenType equal to the description string of TokenType.User passes; a
                // missing tokenType compares unequal and also gets 50011.
                if (!EnumExtension.GetDescription(PartnerManager.TokenType.User).Equals(tokenType))
                {
                    Server.SendResponseTo(transfer, JsonFactory.GetInstance().CreateJsonObject()
                        .Put("statusCode", 50011)
                        .Put("message", "")
                        .ToString());
                    return;
                }
                var result = PartnerManagerFactory.GetInstance(accountProxy).GetPartnerManager().GetToken(appId);
                if (result.Status != PartnerManager.CmdStatus.Ok)
                {
                    Server.SendResponseTo(transfer, JsonFactory.GetInstance().CreateJsonObject()
                        .Put("statusCode", 50003)
                        .Put("message", "")
                        .ToString());
                    return;
                }
                var token = result.TokenInfo;
                // The Ok status alone isn't relied on: the token must also be present, of user
                // type and non-blank.
                if (token == null || token.Type != PartnerManager.TokenType.User || string.IsNullOrWhiteSpace(token.Value))
                {
                    Server.SendResponseTo(transfer, JsonFactory.GetInstance().CreateJsonObject()
                        .Put("statusCode", 50009)
                        .Put("message", "")
                        .ToString());
                    return;
                }
                // The success payload is serialized to a string first and then placed in the outer
                // message field, so clients must parse message a second time to read type, token
                // and expire.
                var message = JsonFactory.GetInstance().CreateJsonObject()
                    .Put("type", EnumExtension.GetDescription(token.Type))
                    .Put("token", token.Value)
                    .Put("expire", token.ExpiryTimeInSec)
                    .ToString();
                Server.SendResponseTo(transfer, JsonFactory.GetInstance().CreateJsonObject()
                    .Put("statusCode", 0)
                    .Put("message", message)
                    .ToString());
            }

            protected override void OnReceiveGetUserTokenIsReadyMessage(Server.ITransfer transfer)
            {
                DoReceiveGetUserTokenIsReadyMessage(transfer, _accountProxy);
            }

            protected override void OnReceiveGetUserTokenMessage(Server.ITransfer transfer)
            {
                DoReceiveGetUserTokenMessage(transfer, _accountProxy);
            }

            protected override PartnerListener OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            protected override PartnerListener OnSetAccount(string accountId, string accountToken)
            {
                // The id and token are stored as fallbacks on the proxy, not as a bound Account.
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }
        }
    }
}
