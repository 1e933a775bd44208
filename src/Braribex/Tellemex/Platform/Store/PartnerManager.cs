/*
 * Base for partner token operations: fetching a user token, fetching a service token with an app
 * secret, and validating a user and service token pair. Each public method, sync or async, answers
 * a blank appId with InvalidData. Otherwise it calls the matching protected hook and logs any
 * exception, returning a freshly created result whose Status is Unknown. User and service token
 * requests share one hook per mode, told apart by the TokenType passed in. The SetAccount hooks
 * return the manager to use afterwards, and this instance is kept on blank input or an exception.
 */
using Braribex.Vita.Core.Log;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class PartnerManager
    {
        /// <summary>
        /// Zero is Unknown, the status of the fallback results built when a hook throws.
        /// </summary>
        public enum CmdStatus
        {
            Unknown = 0,

            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError
        }

        /// <summary>
        /// Passed to the token hooks to say which kind of token is requested.
        /// </summary>
        public enum TokenType
        {
            [Description("unknown")]
            Unknown = 0,

            [Description("userToken")]
            User,

            [Description("serviceToken")]
            Service
        }

        /// <summary>
        /// TokenInfo starts as an empty object, so status-only results such as InvalidData still
        /// carry a non-null TokenInfo with a null Value and zero expiry.
        /// </summary>
        public class GetTokenResult
        {
            public CmdStatus Status { get; set; }
            public TokenInfo TokenInfo { get; set; } = new TokenInfo();
        }

        public class TokenInfo
        {
            public TokenType Type { get; set; }
            public string Value { get;  set; }
            public int ExpiryTimeInSec { get; set; }
        }

        /// <summary>
        /// UserId stays null in every fallback result built by this class.
        /// </summary>
        public class ValidateTokenResult
        {
            public string UserId { get; set; }
            public CmdStatus Status { get; set; }
        }

        /// <summary>
        /// appSecret defaults to an empty string, which is what the user-token calls pass because
        /// they omit it.
        /// </summary>
        protected abstract Task<GetTokenResult> OnGetTokenAsync(string appId, TokenType type, string appSecret = "");
        protected abstract Task<ValidateTokenResult> OnValidateTokenAsync(string appId, string userToken, string serviceToken);

        protected abstract PartnerManager OnSetAccount(Braribex.Tellemex.Platform.Identity.Account account);
        protected abstract PartnerManager OnSetAccount(string accountId, string accountToken);

        /// <summary>
        /// Synchronous hooks with the same parameters and the same empty-secret default as the
        /// async pair above.
        /// </summary>
        protected abstract GetTokenResult OnGetToken(string appId, TokenType type, string appSecret = "");
        protected abstract ValidateTokenResult OnValidateToken(string appId, string userToken, string serviceToken);

        /// <summary>
        /// Asks the shared hook for TokenType.User with no secret. Example: GetTokenAsync("  ")
        /// returns Status InvalidData and never reaches the hook.
        /// </summary>
        public async Task<GetTokenResult> GetTokenAsync(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new GetTokenResult
                {
                    Status = CmdStatus.InvalidData
                };
            }

            GetTokenResult result = new GetTokenResult();
            try
            {
                result = await OnGetTokenAsync(appId, TokenType.User).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManager)).Error(e.ToString(), nameof(GetTokenAsync));
            }

            return result;
        }

        /// <summary>
        /// Only appId is checked; appSecret is handed to the hook even when it is blank or null.
        /// </summary>
        public async Task<GetTokenResult> GetServiceTokenAsync(string appId, string appSecret)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new GetTokenResult
                {
                    Status = CmdStatus.InvalidData
                };
            }

            GetTokenResult result = new GetTokenResult();
            try
            {
                result = await OnGetTokenAsync(appId, TokenType.Service, appSecret).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManager)).Error(e.ToString(), nameof(GetServiceTokenAsync));
            }

            return result;
        }

        /// <summary>
        /// Only appId is checked; either token may be blank or null when it reaches the hook.
        /// </summary>
        public async Task<ValidateTokenResult> ValidateTokenAsync(string appId, string userToken, string serviceToken)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new ValidateTokenResult
                {
                    Status = CmdStatus.InvalidData
                };
            }

            ValidateTokenResult result = new ValidateTokenResult();
            try
            {
                result = await OnValidateTokenAsync(appId, userToken, serviceToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManager)).Error(e.ToString(), nameof(ValidateTokenAsync));
            }

            return result;
        }

        /// <summary>
        /// A null account or a hook that throws leaves this instance as the result.
        /// </summary>
        public PartnerManager SetAccount(Braribex.Tellemex.Platform.Identity.Account account)
        {
            if (account == null)
            {
                return this;
            }

            var result = this;
            try
            {
                result = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManager)).Error(e.ToString(), nameof(SetAccount));
            }

            return result;
        }

        /// <summary>
        /// Both id and token must be non-blank before the hook runs; otherwise this instance is
        /// returned.
        /// </summary>
        public PartnerManager SetAccount(string accountId, string accountToken)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            var result = this;
            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManager)).Error(e.ToString(), nameof(SetAccount));
            }

            return result;
        }

        /// <summary>
        /// Synchronous counterpart of GetTokenAsync with the same validation and Unknown fallback;
        /// it calls OnGetToken rather than the async hook.
        /// </summary>
        public GetTokenResult GetToken(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new GetTokenResult
                {
                    Status = CmdStatus.InvalidData
                };
            }

            GetTokenResult result = new GetTokenResult();
            try
            {
                result = OnGetToken(appId, TokenType.User);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManager)).Error(e.ToString(), nameof(GetToken));
            }

            return result;
        }

        /// <summary>
        /// Same as GetServiceTokenAsync but goes through the synchronous hook, again checking only
        /// appId.
        /// </summary>
        public GetTokenResult GetServiceToken(string appId, string appSecret)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new GetTokenResult
                {
                    Status = CmdStatus.InvalidData
                };
            }

            GetTokenResult result = new GetTokenResult();
            try
            {
                result = OnGetToken(appId, TokenType.Service, appSecret);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManager)).Error(e.ToString(), nameof(GetServiceToken));
            }

            return result;
        }

        /// <summary>
        /// Same rules as ValidateTokenAsync. A null returned by the hook is passed back unchanged.
        /// </summary>
        public ValidateTokenResult ValidateToken(string appId, string userToken, string serviceToken)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new ValidateTokenResult
                {
                    Status = CmdStatus.InvalidData
                };
            }

            ValidateTokenResult result = new ValidateTokenResult();
            try
            {
                result = OnValidateToken(appId, userToken, serviceToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(PartnerManager)).Error(e.ToString(), nameof(ValidateToken));
            }

            return result;
        }
    }
}
