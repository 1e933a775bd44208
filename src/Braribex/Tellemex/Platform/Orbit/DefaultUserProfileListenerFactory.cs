/*
 * Answers user-profile requests for avatar URL, display name and public id. The factory creates a
 * listener and binds its private AccountProxy to either an Account or an id and token pair. Each
 * instance override then hands that proxy to a static Do method, which the legacy profile listener
 * also calls with an account from its data provider. Every reply is a plain string rather than a
 * JSON status envelope.
 */
using Braribex.Tellemex.Platform.Identity;

namespace Braribex.Tellemex.Platform.Orbit
{
    internal class DefaultUserProfileListenerFactory : UserProfileListenerFactory
    {
        public DefaultUserProfileListenerFactory(string accountId, string accountToken) : base(accountId, accountToken)
        {
        }

        public DefaultUserProfileListenerFactory(Account accountIdentity) : base(accountIdentity)
        {
        }

        protected override UserProfileListener OnGetUserProfileListener()
        {
            var listener = new DefaultUserProfileListener();
            // An Account identity wins over the id and token pair.
            return AccountIdentity != null ? listener.SetAccount(AccountIdentity) : listener.SetAccount(AccountId, AccountToken);
        }

        public class DefaultUserProfileListener : UserProfileListener
        {
            /// <summary>
            /// Created per listener and filled later by OnSetAccount; handlers read it at request
            /// time.
            /// </summary>
            private readonly AccountProxy _accountProxy;

            public DefaultUserProfileListener()
            {
                _accountProxy = new AccountProxy();
            }

            public static void DoReceiveGetAvatarUrlMessage(Server.ITransfer transfer, AccountProxy accountProxy)
            {
                // A null anywhere along the chain, whether manager, profile or picture URI, gives
                // an empty string, so the reply always has a value.
                var result = AccountProfileManagerFactory.GetInstance(accountProxy).GetAccountProfileManager()?.GetAccountProfile()?.ProfilePictureUri?.ToString() ?? string.Empty;
                Server.SendResponseTo(transfer, result);
            }

            /// <summary>
            /// The name falls back from PublicName to FirstName and then to the fixed "TELLEMEX
            /// User", so the reply is never blank.
            /// </summary>
            public static void DoReceiveGetNameMessage(Server.ITransfer transfer, AccountProxy accountProxy)
            {
                var profile = AccountProfileManagerFactory.GetInstance(accountProxy).GetAccountProfileManager()?.GetAccountProfile();
                var result = profile?.PublicName;
                // IsNullOrWhiteSpace makes a name of only spaces count as missing too, and a null
                // profile leaves both lookups null.
                if (string.IsNullOrWhiteSpace(result))
                {
                    result = profile?.FirstName;
                }
                if (string.IsNullOrWhiteSpace(result))
                {
                    result = "TELLEMEX User";
                }
                Server.SendResponseTo(transfer, result);
            }

            public static void DoReceiveGetPublicIdMessage(Server.ITransfer transfer, AccountProxy accountProxy)
            {
                // A null manager or a null public id is sent as an empty string.
                var result = AccountProfileManagerFactory.GetInstance(accountProxy).GetAccountProfileManager()?.GetPublicId() ?? string.Empty;
                Server.SendResponseTo(transfer, result);
            }

            protected override void OnReceiveGetAvatarUrlMessage(Server.ITransfer transfer)
            {
                DoReceiveGetAvatarUrlMessage(transfer, _accountProxy);
            }

            protected override void OnReceiveGetNameMessage(Server.ITransfer transfer)
            {
                DoReceiveGetNameMessage(transfer, _accountProxy);
            }

            protected override void OnReceiveGetPublicIdMessage(Server.ITransfer transfer)
            {
                DoReceiveGetPublicIdMessage(transfer, _accountProxy);
            }

            protected override UserProfileListener OnSetAccount(Account account)
            {
                _accountProxy.SetAccount(account);
                return this;
            }

            protected override UserProfileListener OnSetAccount(string accountId, string accountToken)
            {
                // Only fallback values are set here; an Account passed to the other overload goes
                // through SetAccount instead.
                _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
                return this;
            }
        }
    }
}
