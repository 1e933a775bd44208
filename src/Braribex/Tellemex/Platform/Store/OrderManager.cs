/*
 * Base for claiming free products from the store. PurchaseFree and PurchaseFreeAsync check the
 * product id, call the subclass hook and log any exception. The SetAccount overloads pass account
 * details to hooks that return the manager to use next. Results carry a PurchaseFreeStatus and an
 * optional OrderInfo. Outside code can reach the class through
 * ServiceManagerFactory.IIdentifiable, and the SetAccount methods return that interface type.
 */
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;
using System;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class OrderManager : ServiceManagerFactory.IIdentifiable
    {
        /// <summary>
        /// Zero is Unknown, which is what a caller sees when the hook threw and the empty fallback
        /// result is returned.
        /// </summary>
        public enum PurchaseFreeStatus
        {
            Unknown = 0,

            Ok,

            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,

            InsufficientPermission,
            AlreadyBought,
            CountryForbidden,
            ProductNotFound,
            DuplicatedProduct,
            DlcMainContentRequired
        }

        public class GetPurchaseFreeResult
        {
            public OrderInfo OrderInfo { get; set; }
            public PurchaseFreeStatus Status { get; set; }
        }


        public class OrderInfo
        {
            /// <summary>
            /// The id properties default to empty strings rather than null.
            /// </summary>
            public string OrderEntranceId { get; set; } = string.Empty;
            public string OrderId { get; set; } = string.Empty;
            public string ShortOrderId { get; set; } = string.Empty;
        }

        protected abstract Task<GetPurchaseFreeResult> OnPurchaseFreeAsync(string appId);
        protected abstract GetPurchaseFreeResult OnPurchaseFree(string productId);

        protected abstract OrderManager OnSetAccount(Account account);
        protected abstract OrderManager OnSetAccount(string accountId, string accountToken);

        /// <summary>
        /// A blank id returns InvalidData without calling the hook. If the hook throws, the result
        /// is a new GetPurchaseFreeResult with Status Unknown and OrderInfo null. A null returned
        /// by the hook is passed through unchanged.
        /// </summary>
        public async Task<GetPurchaseFreeResult> PurchaseFreeAsync(string productId)
        {
            if (string.IsNullOrWhiteSpace(productId))
            {
                return new GetPurchaseFreeResult
                {
                    Status = PurchaseFreeStatus.InvalidData
                };
            }

            GetPurchaseFreeResult result = new GetPurchaseFreeResult();
            try
            {
                result = await OnPurchaseFreeAsync(productId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(OrderManager)).Error(e.ToString(), nameof(PurchaseFreeAsync));
            }

            return result;
        }

        /// <summary>
        /// Synchronous counterpart with the same checks and the same fallbacks.
        /// </summary>
        public GetPurchaseFreeResult PurchaseFree(string productId)
        {
            if (string.IsNullOrWhiteSpace(productId))
            {
                return new GetPurchaseFreeResult
                {
                    Status = PurchaseFreeStatus.InvalidData
                };
            }

            GetPurchaseFreeResult result = new GetPurchaseFreeResult();
            try
            {
                result = OnPurchaseFree(productId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(OrderManager)).Error(e.ToString(), nameof(PurchaseFree));
            }

            return result;
        }

        /// <summary>
        /// A null account changes nothing and returns this instance. If the hook throws, this
        /// instance is returned as well, so the caller still holds the manager it started with.
        /// </summary>
        public ServiceManagerFactory.IIdentifiable SetAccount(Account account)
        {
            if (account == null)
            {
                return this;
            }

            var result = this as ServiceManagerFactory.IIdentifiable;
            try
            {
                result = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(OrderManager)).Error(e.ToString(), nameof(SetAccount));
            }

            return result;
        }

        /// <summary>
        /// Calls the hook only when both id and token are non-blank; otherwise this instance is
        /// returned as is.
        /// </summary>
        public ServiceManagerFactory.IIdentifiable SetAccount(string accountId, string accountToken)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            var result = this as ServiceManagerFactory.IIdentifiable;
            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(OrderManager)).Error(e.ToString(), nameof(SetAccount));
            }

            return result;
        }
    }
}
