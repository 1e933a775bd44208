/*
 * Wraps a set of store operations (creating, looking up, paying for and cancelling purchase and
 * subscription orders, fetching a public key, and binding an account) in public methods that check
 * their arguments and then hand off to abstract hooks that a subclass implements. Except for
 * SetAccount, each operation exists twice: an async method that awaits an On...Async hook, and a
 * blocking method that calls the matching synchronous hook, with the same checks in both. Rejected
 * input gives a result whose Status is InvalidData, and the hook is never called. An exception
 * thrown by a hook is logged and swallowed, and a freshly constructed result is returned, whose
 * Status is the enum's Unknown value. Nested result, order and period types carry data between
 * caller and hook, and several of their setters clamp or ignore out-of-range numbers.
 */
namespace Braribex.Tellemex.Platform.Store
{
    using Braribex.Tellemex.Platform.Identity;
    using Braribex.Vita.Core.Json;
    using Braribex.Vita.Core.Log;
    using Braribex.Vita.Core.Util;
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading.Tasks;

    /// <summary>
    /// A quickpay manager.
    /// </summary>
    /// <seealso cref="Braribex.Tellemex.Platform.Identity.ServiceManagerFactory.IIdentifiable"/>
    internal abstract class QuickpayManager : ServiceManagerFactory.IIdentifiable
    {
        /// <summary>
        /// Async hooks a subclass supplies. Each is called only from the public wrapper of the same
        /// name, after that wrapper's checks pass, and any exception it throws is caught and logged
        /// there. The wrapper returns whatever object the hook returns, so a null returned by the
        /// hook reaches the caller as null.
        /// </summary>
        protected abstract Task<CancelSubscriptionResult> OnCancelSubscriptionAsync(
            SubscriptionOrderInfo orderInfo);

        /// <summary>
        /// Receives the price already converted to text by the public overloads, so the hook never
        /// sees the numeric type; an int price of 5 arrives as "5". userData is null when the
        /// two-argument overloads are used.
        /// </summary>
        protected abstract Task<CreatePurchaseOrderResult> OnCreatePurchaseOrderAsync(
            string appId,
            string price,
            string userData);

        /// <summary>
        /// orderData has either passed the full field checks of the SubscriptionOrderData overload,
        /// or comes from the planId overload and has only PlanId set.
        /// </summary>
        protected abstract Task<CreateSubscriptionOrderResult> OnCreateSubscriptionOrderAsync(
            string appId,
            SubscriptionOrderData orderData);

        /// <summary>
        /// appId is known to be non-blank here; nothing else is checked before this hook runs.
        /// </summary>
        protected abstract Task<GetPublicKeyResult> OnGetPublicKeyAsync(
            string appId);

        /// <summary>
        /// Both appId and purchaseId are non-blank by the time this hook runs.
        /// </summary>
        protected abstract Task<GetPurchaseOrderResult> OnGetPurchaseOrderAsync(
            string appId,
            string purchaseId);

        /// <summary>
        /// Only appId has been checked; purchaseStatus is forwarded exactly as the caller gave it,
        /// Unknown included.
        /// </summary>
        protected abstract Task<GetPurchaseOrderListResult> OnGetPurchaseOrderListAsync(
            string appId,
            PurchaseOrderStatus purchaseStatus);

        /// <summary>
        /// The wrapper checks neither argument, and subscriptionId is null when the one-argument
        /// overload is used.
        /// </summary>
        protected abstract Task<GetSubscriptionOrderListResult> OnGetSubscriptionOrderListAsync(
            string appId,
            string subscriptionId);

        /// <summary>
        /// pinCode is null when the one-argument PurchaseAsync overload is used; the wrapper never
        /// inspects it.
        /// </summary>
        protected abstract Task<PurchaseResult> OnPurchaseAsync(
            PurchaseOrderInfo orderInfo,
            string pinCode);

        /// <summary>
        /// Only orderInfo.SubscriptionId is known to be non-blank here; the wrapper does not check
        /// AppId for this operation.
        /// </summary>
        protected abstract Task<SubscribeResult> OnSubscribeAsync(
            SubscriptionOrderInfo orderInfo,
            string pinCode);

        /// <summary>
        /// Cancels the subscription.
        /// </summary>
        /// <param name="orderInfo">The order information.</param>
        /// <returns>Cancel subscription result.</returns>
        public async Task<CancelSubscriptionResult> CancelSubscriptionAsync(
            SubscriptionOrderInfo orderInfo)
        {
            // The null check comes first so that reading AppId and SubscriptionId below cannot
            // throw a NullReferenceException.
            if (orderInfo == null)
            {
                return new CancelSubscriptionResult
                {
                    Status = CancelSubscriptionStatus.InvalidData,
                };
            }

            // Both identifiers must contain a non-whitespace character; a value such as " " counts
            // as missing, just like null or "".
            if (string.IsNullOrWhiteSpace(orderInfo.AppId) ||
                string.IsNullOrWhiteSpace(orderInfo.SubscriptionId))
            {
                return new CancelSubscriptionResult
                {
                    Status = CancelSubscriptionStatus.InvalidData,
                };
            }

            // This default instance is what the caller gets if the hook throws: Status is Unknown
            // (0), and ServerError, being a struct, holds null Code and Message.
            var result = new CancelSubscriptionResult();
            try
            {
                // ConfigureAwait(false) lets the rest of the method resume without returning to
                // the caller's synchronization context.
                result = await OnCancelSubscriptionAsync(
                        orderInfo)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The full exception text is logged with the method name as context and then
                // dropped; the caller only sees the default result built above.
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "CancelSubscriptionAsync");
            }

            return result;
        }

        /// <summary>
        /// Creates the purchase order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="price">The price.</param>
        /// <returns>Task&lt;CreatePurchaseOrderResult&gt;.</returns>
        public Task<CreatePurchaseOrderResult> CreatePurchaseOrderAsync(
            string appId,
            double price)
        {
            // Forwards with a null userData. Because price is typed double here, the double
            // overload with userData is the one chosen.
            return CreatePurchaseOrderAsync(appId, price, null);
        }

        /// <summary>
        /// Creates the purchase order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="price">The price.</param>
        /// <param name="userData">The order user-data.</param>
        /// <returns>Task&lt;CreatePurchaseOrderResult&gt;.</returns>
        public async Task<CreatePurchaseOrderResult> CreatePurchaseOrderAsync(
            string appId,
            double price,
            string userData)
        {
            // appId is checked first, so a blank appId gives InvalidData even when the price would
            // also be rejected.
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidData,
                };
            }

            // NaN compares false with every number, so price <= 0 alone would let NaN through; the
            // explicit IsNaN test rejects it. Zero and negative prices are rejected as well.
            if (double.IsNaN(price) ||
                price <= 0)
            {
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidData,
                };
            }

            // Starts out with Status Unknown and a null Order, and is kept only if the hook
            // throws.
            var result = new CreatePurchaseOrderResult();
            try
            {
                // The price is turned into a string here, so implementations receive text
                // whichever numeric overload was used.
                result = await OnCreatePurchaseOrderAsync(
                        appId,
                        price.ToString(),
                        userData)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Logs under the same context name as the int overload, so log entries do not show
                // which overload failed.
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "CreatePurchaseOrderAsync");
            }

            return result;
        }

        /// <summary>
        /// Creates the purchase order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="price">The price.</param>
        /// <returns>Task&lt;CreatePurchaseOrderResult&gt;.</returns>
        public Task<CreatePurchaseOrderResult> CreatePurchaseOrderAsync(
            string appId,
            int price)
        {
            // Forwards with a null userData. A call such as CreatePurchaseOrderAsync(appId, 5)
            // lands in these int overloads, because int is an exact match and wins over the double
            // overload in C# overload resolution.
            return CreatePurchaseOrderAsync(appId, price, null);
        }

        /// <summary>
        /// Creates the purchase order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="price">The price.</param>
        /// <param name="userData">The order user-data.</param>
        /// <returns>Task&lt;CreatePurchaseOrderResult&gt;.</returns>
        public async Task<CreatePurchaseOrderResult> CreatePurchaseOrderAsync(
            string appId,
            int price,
            string userData)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidData,
                };
            }

            // An int cannot be NaN, so only the sign is checked here; both 0 and -3 give
            // InvalidData.
            if (price <= 0)
            {
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidData,
                };
            }

            var result = new CreatePurchaseOrderResult();
            try
            {
                // InvariantCulture formats the value as plain digits with an optional leading
                // minus sign, so 1500 becomes "1500". Only positive values reach this line.
                result = await OnCreatePurchaseOrderAsync(
                        appId,
                        price.ToString(CultureInfo.InvariantCulture),
                        userData)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "CreatePurchaseOrderAsync");
            }

            return result;
        }

        /// <summary>
        /// Creates the subscription order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="orderData">The order data.</param>
        /// <returns>Create subscription order result.</returns>
        public async Task<CreateSubscriptionOrderResult> CreateSubscriptionOrderAsync(
            string appId,
            SubscriptionOrderData orderData)
        {
            // Every field needed to describe a plan must be present: PlanId and Price must be
            // non-blank text, both periods must be non-null, and NumberOfChargePeriod must be at
            // least 1. A SubscriptionOrderData on which SetNumberOfChargePeriod was never called
            // still holds 0 there, so it is rejected, as is one built with SetPlanId alone.
            if (string.IsNullOrWhiteSpace(appId) ||
                orderData == null ||
                string.IsNullOrWhiteSpace(orderData.PlanId) ||
                string.IsNullOrWhiteSpace(orderData.Price)||
                orderData.FreeTrialPeriod == null||
                orderData.ChargePeriod == null||
                orderData.NumberOfChargePeriod <= 0)
            {
                return new CreateSubscriptionOrderResult
                {
                    Status = CreateSubscriptionOrderStatus.InvalidData,
                };
            }

            // Returned unchanged, with Status Unknown and a null Order, if the hook throws.
            var result = new CreateSubscriptionOrderResult();
            try
            {
                // The caller's orderData object itself is handed on, not a copy.
                result = await OnCreateSubscriptionOrderAsync(
                        appId,
                        orderData)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "CreateSubscriptionOrderAsync");
            }

            return result;
        }

        /// <summary>
        /// Creates the subscription order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="planId">The plan identifier.</param>
        /// <returns>Create subscription order result.</returns>
        public async Task<CreateSubscriptionOrderResult> CreateSubscriptionOrderAsync(
            string appId,
            string planId)
        {
            // Only the two identifiers are checked, because the order data is built from planId
            // below.
            if (string.IsNullOrWhiteSpace(appId) ||
                string.IsNullOrWhiteSpace(planId))
            {
                return new CreateSubscriptionOrderResult
                {
                    Status = CreateSubscriptionOrderStatus.InvalidData,
                };
            }

            var result = new CreateSubscriptionOrderResult();
            try
            {
                // Builds order data that has only PlanId set; Price and both periods stay null,
                // and NumberOfChargePeriod stays 0. Because this overload calls the hook directly,
                // it does not pass through the checks of the SubscriptionOrderData overload, which
                // such data would fail.
                result = await OnCreateSubscriptionOrderAsync(
                        appId,
                        new SubscriptionOrderData().SetPlanId(planId))
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "CreateSubscriptionOrderAsync");
            }

            return result;
        }

        /// <summary>
        /// Gets the public key.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <returns>Get public key result.</returns>
        public async Task<GetPublicKeyResult> GetPublicKeyAsync(
            string appId)
        {
            // A blank appId returns InvalidData without calling the hook.
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new GetPublicKeyResult
                {
                    Status = GetPublicKeyStatus.InvalidData,
                };
            }

            // If the hook throws, the caller receives this instance, whose PublicKey is the empty
            // string and not null, and whose Status is Unknown.
            var result = new GetPublicKeyResult();
            try
            {
                result = await OnGetPublicKeyAsync(
                        appId);
            }
            catch (Exception e)
            {
                // Logged and swallowed like the other wrappers; the default result above is
                // returned.
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "GetPublicKeyAsync");
            }

            return result;
        }

        /// <summary>
        /// Gets the purchase order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="purchaseId">The purchase identifier.</param>
        /// <returns>Get purchase order result.</returns>
        public async Task<GetPurchaseOrderResult> GetPurchaseOrderAsync(
            string appId,
            string purchaseId)
        {
            // Either identifier being null, empty or whitespace rejects the request.
            if (string.IsNullOrWhiteSpace(appId) ||
                string.IsNullOrWhiteSpace(purchaseId))
            {
                return new GetPurchaseOrderResult
                {
                    Status = GetPurchaseOrderStatus.InvalidData,
                };
            }

            // Default result with a null Order and Status Unknown, used when the hook fails.
            var result = new GetPurchaseOrderResult();
            try
            {
                result = await OnGetPurchaseOrderAsync(
                        appId,
                        purchaseId)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The exception is not rethrown, so a caller distinguishes failure only through
                // Status.
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "GetPurchaseOrderAsync");
            }

            return result;
        }
    
        /// <summary>
        /// Gets the purchase order list.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="orderStatus">The order status.</param>
        /// <returns>Get order list result.</returns>
        public async Task<GetPurchaseOrderListResult> GetPurchaseOrderListAsync(
            string appId,
            PurchaseOrderStatus orderStatus)
        {
            // Only appId is validated; the status filter is an enum and is forwarded as given.
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new GetPurchaseOrderListResult
                {
                    Status = GetPurchaseOrderListStatus.InvalidData,
                };
            }

            // The default list result already has an empty, non-null PurchaseOrderList, so a
            // caller iterating it after a failed hook gets no items and no exception.
            var result = new GetPurchaseOrderListResult();
            try
            {
                result = await OnGetPurchaseOrderListAsync(
                        appId, orderStatus)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "GetPurchaseOrderListAsync");
            }

            return result;
        }

        /// <summary>
        /// Gets the subscription order list.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <returns>Get order list result.</returns>
        public Task<GetSubscriptionOrderListResult> GetSubscriptionOrderListAsync(
            string appId)
        {
            // Passes a null subscriptionId, so the hook receives no subscription filter value.
            return GetSubscriptionOrderListAsync(appId, null);
        }

        /// <summary>
        /// Gets the subscription order list.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="subscriptionId">The subscription identifier.</param>
        /// <returns>Get order list result.</returns>
        public async Task<GetSubscriptionOrderListResult> GetSubscriptionOrderListAsync(
            string appId,
            string subscriptionId)
        {
            // This method checks no arguments, so appId and subscriptionId reach the hook as
            // given, null or blank included. The default result holds an empty, non-null
            // SubscriptionOrderList.
            var result = new GetSubscriptionOrderListResult();
            try
            {
                result = await OnGetSubscriptionOrderListAsync(
                        appId,
                        subscriptionId)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Logged and swallowed; the empty default list is returned.
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "GetSubscriptionOrderListAsync");
            }

            return result;
        }

        /// <summary>
        /// Purchases the specified order information.
        /// </summary>
        /// <param name="orderInfo">The order information.</param>
        /// <returns>Purchase result.</returns>
        public Task<PurchaseResult> PurchaseAsync(
            PurchaseOrderInfo orderInfo)
        {
            // Forwards with a null pinCode.
            return PurchaseAsync(orderInfo, null);
        }

        /// <summary>
        /// Purchases the specified order information.
        /// </summary>
        /// <param name="orderInfo">The order information.</param>
        /// <param name="pinCode">The PIN code.</param>
        /// <returns>Purchase result.</returns>
        public async Task<PurchaseResult> PurchaseAsync(
            PurchaseOrderInfo orderInfo,
            string pinCode)
        {
            // The null check comes first so that the property reads below cannot throw.
            if (orderInfo == null)
            {
                return new PurchaseResult
                {
                    Status = PurchaseStatus.InvalidData,
                };
            }

            // Both AppId and PurchaseId must be non-blank; other fields such as Price or Currency
            // are not looked at.
            if (string.IsNullOrWhiteSpace(orderInfo.AppId) ||
                string.IsNullOrWhiteSpace(orderInfo.PurchaseId))
            {
                return new PurchaseResult
                {
                    Status = PurchaseStatus.InvalidData,
                };
            }

            // Returned as is, with Status Unknown, if the hook throws.
            var result = new PurchaseResult();
            try
            {
                // The order object and PIN are handed to the hook unchanged.
                result = await OnPurchaseAsync(
                        orderInfo,
                        pinCode)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "PurchaseAsync");
            }

            return result;
        }

        /// <summary>
        /// Subscribes the specified order information.
        /// </summary>
        /// <param name="orderInfo">The order information.</param>
        /// <returns>Subscribe result.</returns>
        public Task<SubscribeResult> SubscribeAsync(
            SubscriptionOrderInfo orderInfo)
        {
            // Forwards with a null pinCode.
            return SubscribeAsync(orderInfo, null);
        }

        /// <summary>
        /// Subscribes the specified order information.
        /// </summary>
        /// <param name="orderInfo">The order information.</param>
        /// <param name="pinCode">The PIN code.</param>
        /// <returns>Subscribe result.</returns>
        public async Task<SubscribeResult> SubscribeAsync(
            SubscriptionOrderInfo orderInfo,
            string pinCode)
        {
            // The null-conditional operator turns a null orderInfo into a null string, which
            // IsNullOrWhiteSpace treats as blank, so this single test covers both a missing order
            // and a missing id. AppId is not checked here, unlike in CancelSubscriptionAsync.
            if (string.IsNullOrWhiteSpace(orderInfo?.SubscriptionId))
            {
                return new SubscribeResult
                {
                    Status = SubscribeStatus.InvalidData,
                };
            }

            // Default result with Status Unknown and a null Order, returned if the hook throws.
            var result = new SubscribeResult();
            try
            {
                result = await OnSubscribeAsync(
                        orderInfo,
                        pinCode)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Logged and swallowed; the caller sees the default result.
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "SubscribeAsync");
            }

            return result;
        }

        #region Synchronous
        /// <summary>
        /// Blocking hooks that mirror the async ones; each is called only by the synchronous
        /// wrapper of the same name, inside a try block.
        /// </summary>
        protected abstract CancelSubscriptionResult OnCancelSubscription(
            SubscriptionOrderInfo orderInfo);

        protected abstract CreatePurchaseOrderResult OnCreatePurchaseOrder(
            string appId,
            string price,
            string userData);

        protected abstract CreateSubscriptionOrderResult OnCreateSubscriptionOrder(
            string appId,
            SubscriptionOrderData orderData);

        protected abstract GetPublicKeyResult OnGetPublicKey(
            string appId);

        protected abstract GetPurchaseOrderResult OnGetPurchaseOrder(
            string appId,
            string purchaseId);

        protected abstract GetPurchaseOrderListResult OnGetPurchaseOrderList(
            string appId,
            PurchaseOrderStatus orderStatus);

        protected abstract GetSubscriptionOrderListResult OnGetSubscriptionOrderList(
            string appId,
            string subscriptionId);

        protected abstract PurchaseResult OnPurchase(
            PurchaseOrderInfo orderInfo,
            string pinCode);

        /// <summary>
        /// Account-binding hooks. Each returns a manager, which may be this instance or a different
        /// one, and SetAccount passes it back to the caller.
        /// </summary>
        protected abstract QuickpayManager OnSetAccount(
            Account account);

        /// <summary>
        /// Called only when both accountId and accountToken are non-blank.
        /// </summary>
        protected abstract QuickpayManager OnSetAccount(string accountId, string accountToken);

        protected abstract SubscribeResult OnSubscribe(
            SubscriptionOrderInfo orderInfo,
            string pinCode);

        /// <summary>
        /// Cancels the subscription.
        /// </summary>
        /// <param name="orderInfo">The order information.</param>
        /// <returns>Cancel subscription result.</returns>
        public CancelSubscriptionResult CancelSubscription(
            SubscriptionOrderInfo orderInfo)
        {
            // Same guards, in the same order, as CancelSubscriptionAsync, so both entry points
            // reject the same input.
            if (orderInfo == null)
            {
                return new CancelSubscriptionResult
                {
                    Status = CancelSubscriptionStatus.InvalidData,
                };
            }

            if (string.IsNullOrWhiteSpace(orderInfo.AppId) ||
                string.IsNullOrWhiteSpace(orderInfo.SubscriptionId))
            {
                return new CancelSubscriptionResult
                {
                    Status = CancelSubscriptionStatus.InvalidData,
                };
            }

            // If OnCancelSubscription throws, this default instance, with Status Unknown, is
            // returned.
            var result = new CancelSubscriptionResult();
            try
            {
                result = OnCancelSubscription(
                    orderInfo);
            }
            catch (Exception e)
            {
                // The context string names the synchronous method, which tells these log entries
                // apart from the async ones.
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "CancelSubscription");
            }

            return result;
        }

        /// <summary>
        /// Creates the purchase order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="price">The price.</param>
        /// <returns>Create purchase order result.</returns>
        public CreatePurchaseOrderResult CreatePurchaseOrder(
            string appId,
            double price)
        {
            // Forwards with a null userData to the double overload below.
            return CreatePurchaseOrder(appId, price, null);
        }

        /// <summary>
        /// Creates the purchase order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="price">The price.</param>
        /// <param name="userData">The order user-data.</param>
        /// <returns>Create purchase order result.</returns>
        public CreatePurchaseOrderResult CreatePurchaseOrder(
            string appId,
            double price,
            string userData)
        {
            // A blank appId is rejected before the price is looked at.
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidData,
                };
            }

            // IsNaN is needed because NaN <= 0 is false; non-positive prices are rejected as well.
            if (double.IsNaN(price) ||
                price <= 0)
            {
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidData,
                };
            }

            var result = new CreatePurchaseOrderResult();
            try
            {
                // The hook receives the price as text produced by double.ToString().
                result = OnCreatePurchaseOrder(
                    appId,
                    price.ToString(),
                    userData);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "CreatePurchaseOrder");
            }

            return result;
        }

        /// <summary>
        /// Creates the purchase order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="price">The price.</param>
        /// <returns>Create purchase order result.</returns>
        public CreatePurchaseOrderResult CreatePurchaseOrder(
            string appId,
            int price)
        {
            // Forwards with a null userData; integer arguments resolve to this overload rather
            // than the double one.
            return CreatePurchaseOrder(appId, price, null);
        }

        /// <summary>
        /// Creates the purchase order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="price">The price.</param>
        /// <param name="userData">The order user-data.</param>
        /// <returns>Create purchase order result.</returns>
        public CreatePurchaseOrderResult CreatePurchaseOrder(
            string appId,
            int price,
            string userData)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidData,
                };
            }

            // Zero and negative amounts give InvalidData.
            if (price <= 0)
            {
                return new CreatePurchaseOrderResult
                {
                    Status = CreatePurchaseOrderStatus.InvalidData,
                };
            }

            var result = new CreatePurchaseOrderResult();
            try
            {
                // Invariant formatting gives plain digits, for example 42 becomes "42".
                result = OnCreatePurchaseOrder(
                    appId,
                    price.ToString(CultureInfo.InvariantCulture),
                    userData);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "CreatePurchaseOrder");
            }

            return result;
        }

        /// <summary>
        /// Creates the subscription order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="orderData">The order data.</param>
        /// <returns>Create subscription order result.</returns>
        public CreateSubscriptionOrderResult CreateSubscriptionOrder(
            string appId,
            SubscriptionOrderData orderData)
        {
            // Same field rules as CreateSubscriptionOrderAsync: non-blank PlanId and Price,
            // non-null periods, and at least one charge period.
            if (string.IsNullOrWhiteSpace(appId) ||
                orderData == null ||
                string.IsNullOrWhiteSpace(orderData.PlanId) ||
                string.IsNullOrWhiteSpace(orderData.Price) ||
                orderData.FreeTrialPeriod == null ||
                orderData.ChargePeriod == null ||
                orderData.NumberOfChargePeriod <= 0)
            {
                return new CreateSubscriptionOrderResult
                {
                    Status = CreateSubscriptionOrderStatus.InvalidData,
                };
            }

            var result = new CreateSubscriptionOrderResult();
            try
            {
                // The caller's orderData object is passed on as it is.
                result = OnCreateSubscriptionOrder(
                    appId,
                    orderData);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "CreateSubscriptionOrder");
            }

            return result;
        }

        /// <summary>
        /// Creates the subscription order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="planId">The plan identifier.</param>
        /// <returns>Create subscription order result.</returns>
        public CreateSubscriptionOrderResult CreateSubscriptionOrder(
            string appId,
            string planId)
        {
            if (string.IsNullOrWhiteSpace(appId) ||
                string.IsNullOrWhiteSpace(planId))
            {
                return new CreateSubscriptionOrderResult
                {
                    Status = CreateSubscriptionOrderStatus.InvalidData,
                };
            }

            var result = new CreateSubscriptionOrderResult();
            try
            {
                // As in the async version, the hook receives data carrying only PlanId, which
                // skips the field checks of the overload above.
                result = OnCreateSubscriptionOrder(
                    appId,
                    new SubscriptionOrderData().SetPlanId(planId));
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "CreateSubscriptionOrder");
            }

            return result;
        }

        /// <summary>
        /// Gets the public key.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <returns>Get public key result.</returns>
        public GetPublicKeyResult GetPublicKey(string appId)
        {
            // A blank appId returns InvalidData without calling the hook.
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new GetPublicKeyResult
                {
                    Status = GetPublicKeyStatus.InvalidData,
                };
            }

            // On a hook exception this instance is returned, with PublicKey empty and Status
            // Unknown.
            var result = new GetPublicKeyResult();
            try
            {
                result = OnGetPublicKey(
                    appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "GetPublicKey");
            }

            return result;
        }

        /// <summary>
        /// Gets the purchase order.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="purchaseId">The purchase identifier.</param>
        /// <returns>Get purchase order result.</returns>
        public GetPurchaseOrderResult GetPurchaseOrder(
            string appId,
            string purchaseId)
        {
            // Both identifiers must be non-blank before the hook runs.
            if (string.IsNullOrWhiteSpace(appId) ||
                string.IsNullOrWhiteSpace(purchaseId))
            {
                return new GetPurchaseOrderResult
                {
                    Status = GetPurchaseOrderStatus.InvalidData,
                };
            }

            var result = new GetPurchaseOrderResult();
            try
            {
                result = OnGetPurchaseOrder(
                    appId,
                    purchaseId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "GetPurchaseOrder");
            }

            return result;
        }
    
        /// <summary>
        /// Gets the purchase order list.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="orderStatus">The order status.</param>
        /// <returns>Get order list result.</returns>
        public GetPurchaseOrderListResult GetPurchaseOrderList(
            string appId,
            PurchaseOrderStatus orderStatus)
        {
            // Only appId is checked; the status filter is forwarded unchanged.
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new GetPurchaseOrderListResult
                {
                    Status = GetPurchaseOrderListStatus.InvalidData,
                };
            }

            // The empty, non-null PurchaseOrderList default remains if the hook throws.
            var result = new GetPurchaseOrderListResult();
            try
            {
                result = OnGetPurchaseOrderList(
                    appId, orderStatus);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "GetPurchaseOrderList");
            }

            return result;
        }

        /// <summary>
        /// Gets the subscription order list.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <returns>Get order list result.</returns>
        public GetSubscriptionOrderListResult GetSubscriptionOrderList(
            string appId)
        {
            // Passes a null subscriptionId to the two-argument overload.
            return GetSubscriptionOrderList(appId, null);
        }

        /// <summary>
        /// Gets the subscription order list.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="subscriptionId">The subscription identifier.</param>
        /// <returns>Get order list result.</returns>
        public GetSubscriptionOrderListResult GetSubscriptionOrderList(
            string appId,
            string subscriptionId)
        {
            // No argument checks here either; the arguments reach OnGetSubscriptionOrderList
            // exactly as given.
            var result = new GetSubscriptionOrderListResult();
            try
            {
                result = OnGetSubscriptionOrderList(
                    appId,
                    subscriptionId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "GetSubscriptionOrderList");
            }

            return result;
        }

        /// <summary>
        /// Purchases the specified order information.
        /// </summary>
        /// <param name="orderInfo">The order information.</param>
        /// <returns>Purchase result.</returns>
        public PurchaseResult Purchase(
            PurchaseOrderInfo orderInfo)
        {
            // Forwards with a null pinCode.
            return Purchase(orderInfo, null);
        }

        /// <summary>
        /// Purchases the specified order information.
        /// </summary>
        /// <param name="orderInfo">The order information.</param>
        /// <param name="pinCode">The PIN code.</param>
        /// <returns>Purchase result.</returns>
        public PurchaseResult Purchase(
            PurchaseOrderInfo orderInfo,
            string pinCode)
        {
            // The null check comes before the property reads so that they cannot throw.
            if (orderInfo == null)
            {
                return new PurchaseResult
                {
                    Status = PurchaseStatus.InvalidData,
                };
            }

            // AppId and PurchaseId must both be non-blank.
            if (string.IsNullOrWhiteSpace(orderInfo.AppId) ||
                string.IsNullOrWhiteSpace(orderInfo.PurchaseId))
            {
                return new PurchaseResult
                {
                    Status = PurchaseStatus.InvalidData,
                };
            }

            var result = new PurchaseResult();
            try
            {
                // The order and PIN are passed through unchanged; the PIN is never inspected here.
                result = OnPurchase(
                    orderInfo,
                    pinCode);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "Purchase");
            }

            return result;
        }

        /// <summary>
        /// Binds an Account through OnSetAccount and returns the manager the hook produces. A null
        /// account, or an exception from the hook, leaves the caller with this same instance, so
        /// the result is never null unless the hook itself returns null.
        /// </summary>
        public ServiceManagerFactory.IIdentifiable SetAccount(
            Account account)
        {
            // A null account is ignored silently; the current instance comes back unchanged and no
            // hook is called.
            if (account == null)
            {
                return this;
            }

            // Starts as this, so that a throwing hook still leaves a usable instance to return.
            ServiceManagerFactory.IIdentifiable instance = this;
            try
            {
                // The hook's QuickpayManager return value converts implicitly, because
                // QuickpayManager implements IIdentifiable.
                instance = OnSetAccount(
                    account);
            }
            catch (Exception e)
            {
                // Both SetAccount overloads log under the same context name.
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "SetAccount");
            }

            return instance;
        }

        /// <summary>
        /// Binds an account by id and token. If either is blank, or the hook throws, the current
        /// instance is returned unchanged.
        /// </summary>
        public ServiceManagerFactory.IIdentifiable SetAccount(
            string accountId,
            string accountToken)
        {
            // Both values must be non-blank; one missing value is enough to skip the hook.
            if (string.IsNullOrWhiteSpace(accountId) ||
                string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            // Falls back to this if OnSetAccount throws.
            ServiceManagerFactory.IIdentifiable instance = this;
            try
            {
                // Whatever instance the hook returns replaces the fallback.
                instance = OnSetAccount(
                    accountId,
                    accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "SetAccount");
            }

            return instance;
        }

        /// <summary>
        /// Subscribes the specified order information.
        /// </summary>
        /// <param name="orderInfo">The order information.</param>
        /// <returns>Subscribe result.</returns>
        public SubscribeResult Subscribe(
            SubscriptionOrderInfo orderInfo)
        {
            // Forwards with a null pinCode.
            return Subscribe(orderInfo, null);
        }

        /// <summary>
        /// Subscribes the specified order information.
        /// </summary>
        /// <param name="orderInfo">The order information.</param>
        /// <param name="pinCode">The PIN code.</param>
        /// <returns>Subscribe result.</returns>
        public SubscribeResult Subscribe(
            SubscriptionOrderInfo orderInfo,
            string pinCode)
        {
            // A null orderInfo or a blank SubscriptionId both give InvalidData through this one
            // test; AppId is not examined.
            if (string.IsNullOrWhiteSpace(orderInfo?.SubscriptionId))
            {
                return new SubscribeResult
                {
                    Status = SubscribeStatus.InvalidData,
                };
            }

            // Returned with Status Unknown if OnSubscribe throws.
            var result = new SubscribeResult();
            try
            {
                // The hook receives the caller's order object and PIN exactly as passed.
                result = OnSubscribe(
                    orderInfo,
                    pinCode);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(QuickpayManager)).Error(e.ToString(), "Subscribe");
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Result of a cancellation. It carries no order, only a status and the server's error
        /// details.
        /// </summary>
        public class CancelSubscriptionResult
        {
            /// <summary>
            /// ServerError is a struct, so this property is never null; when unset, its Code and
            /// Message are null.
            /// </summary>
            public ServerError ServerError { get; set; }

            public CancelSubscriptionStatus Status { get; set; }
        }

        /// <summary>
        /// Result of creating a purchase order; Order stays null unless the hook sets it.
        /// </summary>
        public class CreatePurchaseOrderResult
        {
            public PurchaseOrderInfo Order { get; set; }

            public ServerError ServerError { get; set; }

            public CreatePurchaseOrderStatus Status { get; set; }
        }

        /// <summary>
        /// Result of creating a subscription order; Order stays null unless the hook sets it.
        /// </summary>
        public class CreateSubscriptionOrderResult
        {
            public SubscriptionOrderInfo Order { get; set; }

            public ServerError ServerError { get; set; }

            public CreateSubscriptionOrderStatus Status { get; set; }
        }

        /// <summary>
        /// Value type holding a server-side error code and message. A default instance has both
        /// strings null.
        /// </summary>
        public struct ServerError
        {
            public string Code { get; set; }

            public string Message { get; set; }
        }

        /// <summary>
        /// Result of a public-key lookup.
        /// </summary>
        public class GetPublicKeyResult
        {
            /// <summary>
            /// Initialised to the empty string, so callers that skip the Status check still get a
            /// non-null string.
            /// </summary>
            public string PublicKey { get; set; } = string.Empty;

            public GetPublicKeyStatus Status { get; set; }
        }

        /// <summary>
        /// Result of a purchase-order listing, holding the orders plus from/to indexes and a total
        /// size whose setters ignore negative values.
        /// </summary>
        public class GetPurchaseOrderListResult
        {
            /// <summary>
            /// Backing fields start at 0 and only ever hold values of 0 or more, because the
            /// setters below reject negatives.
            /// </summary>
            private int _purchaseOrderListFromIndex;

            private int _purchaseOrderListToIndex;

            private int _purchaseOrderListTotalSize;

            /// <summary>
            /// Initialised to an empty list, so a default or failed result can be enumerated
            /// safely.
            /// </summary>
            public List<PurchaseOrderInfo> PurchaseOrderList { get; set; } =
                new List<PurchaseOrderInfo>();

            /// <summary>
            /// A negative value is ignored and the previous value kept; setting 10 and then -1
            /// leaves 10.
            /// </summary>
            public int PurchaseOrderListFromIndex
            {
                get => _purchaseOrderListFromIndex;
                set
                {
                    if (value < 0)
                    {
                        return;
                    }

                    _purchaseOrderListFromIndex = value;
                }
            }

            /// <summary>
            /// Same rule: negative assignments are silently dropped.
            /// </summary>
            public int PurchaseOrderListToIndex
            {
                get => _purchaseOrderListToIndex;
                set
                {
                    if (value < 0)
                    {
                        return;
                    }

                    _purchaseOrderListToIndex = value;
                }
            }

            /// <summary>
            /// Same rule: a negative total is dropped and the previous total stays.
            /// </summary>
            public int PurchaseOrderListTotalSize
            {
                get => _purchaseOrderListTotalSize;
                set
                {
                    if (value < 0)
                    {
                        return;
                    }

                    _purchaseOrderListTotalSize = value;
                }
            }

            public ServerError ServerError { get; set; }

            public GetPurchaseOrderListStatus Status { get; set; }
        }

        /// <summary>
        /// Result of a single purchase-order lookup; Order is null unless the hook fills it.
        /// </summary>
        public class GetPurchaseOrderResult
        {
            public PurchaseOrderInfo Order { get; set; }

            public ServerError ServerError { get; set; }

            public GetPurchaseOrderStatus Status { get; set; }
        }

        /// <summary>
        /// Result of a subscription-order listing; the list starts empty and non-null.
        /// </summary>
        public class GetSubscriptionOrderListResult
        {
            public ServerError ServerError { get; set; }

            public GetSubscriptionOrderListStatus Status { get; set; }

            public List<SubscriptionOrderInfo> SubscriptionOrderList { get; set; } =
                new List<SubscriptionOrderInfo>();
        }

        /// <summary>
        /// A length of time given as a count of a PeriodType unit, such as 3 with Month. The count
        /// is kept at 1 or more.
        /// </summary>
        public class PeriodInfo
        {
            /// <summary>
            /// Defaults to 1, so a new PeriodInfo means one unit of its type.
            /// </summary>
            private int _value = 1;

            /// <summary>
            /// Defaults to Month, the enum's zero value.
            /// </summary>
            public PeriodType Type { get; set; }

            /// <summary>
            /// Values below 1 are ignored, not clamped; assigning 0 or -2 leaves the previous
            /// value, which is 1 on a new object.
            /// </summary>
            public int Value
            {
                get => _value;
                set
                {
                    if (value < 1)
                    {
                        return;
                    }

                    _value = value;
                }
            }

            /// <summary>
            /// Builds a PeriodInfo from JSON fields "value" and "time_type"; a null object gives
            /// null. Because of the Value setter, a parsed value below 1 leaves Value at 1.
            /// </summary>
            public static PeriodInfo ConvertFrom(JsonObject jsonObject)
            {
                if (jsonObject == null)
                {
                    return null;
                }

                return new PeriodInfo
                {
                    Value = jsonObject.ParseInt("value"),
                    Type = ConvertPeriodTypeFrom(jsonObject.ParseString("time_type")),
                };
            }

            /// <summary>
            /// Maps text to a PeriodType by comparing it with each value's GetDescription() text.
            /// Blank or unmatched text falls back to Month.
            /// </summary>
            private static PeriodType ConvertPeriodTypeFrom(string type)
            {
                // Null, empty or whitespace text goes straight to the Month fallback.
                if (string.IsNullOrWhiteSpace(type))
                {
                    return PeriodType.Month;
                }

                // Enum.GetValues returns an Array, so the cast gives a typed loop; values are
                // tried in their declared order, Month and then Day.
                foreach (var periodType in (PeriodType[])Enum.GetValues(typeof(PeriodType)))
                {
                    // string.Equals is ordinal and case-sensitive, so text that differs only in
                    // letter case does not match and ends at the Month fallback.
                    if (periodType.GetDescription().Equals(type))
                    {
                        return periodType;
                    }
                }

                // Text that matches no description also falls back to Month, so this method never
                // fails.
                return PeriodType.Month;
            }
        }

        /// <summary>
        /// Plain data for one purchase order, with public setters and no checks. Price is kept as
        /// text, as sent to the hook.
        /// </summary>
        public class PurchaseOrderInfo
        {
            public string AppId { get; set; }

            public string Currency { get; set; }

            public string OrderId { get; set; }

            /// <summary>
            /// A paid time held as a long integer count of milliseconds, as the property name
            /// states.
            /// </summary>
            public long PaidTimestampInMilli { get; set; }

            public string PurchaseId { get; set; }

            public string Price { get; set; }

            public PurchaseOrderStatus Status { get; set; }

            public string UserData { get; set; }
        }

        /// <summary>
        /// Result of paying for a purchase order.
        /// </summary>
        public class PurchaseResult
        {
            public PurchaseOrderInfo Order { get; set; }

            public ServerError ServerError { get; set; }

            public PurchaseStatus Status { get; set; }
        }

        /// <summary>
        /// Result of subscribing to a subscription order.
        /// </summary>
        public class SubscribeResult
        {
            public SubscriptionOrderInfo Order { get; set; }

            public ServerError ServerError { get; set; }

            public SubscribeStatus Status { get; set; }
        }

        /// <summary>
        /// Describes a subscription plan to create. Properties have private setters and change only
        /// through the Set methods, each of which returns this so calls can be chained, for example
        /// new SubscriptionOrderData().SetPlanId(id).SetPrice(3).
        /// </summary>
        public class SubscriptionOrderData
        {
            public string PlanId { get; private set; }

            /// <summary>
            /// Held as text, produced by one of the SetPrice overloads; null until one of them is
            /// called.
            /// </summary>
            public string Price { get; private set; }

            public PeriodInfo FreeTrialPeriod { get; private set; }

            public PeriodInfo ChargePeriod { get; private set; }

            /// <summary>
            /// Stays 0 until SetNumberOfChargePeriod is called, and CreateSubscriptionOrder rejects
            /// 0.
            /// </summary>
            public int NumberOfChargePeriod { get; private set; }

            /// <summary>
            /// Stores the id with no check; a blank id is caught later by CreateSubscriptionOrder.
            /// </summary>
            public SubscriptionOrderData SetPlanId(
                string inPlanId)
            {
                PlanId = inPlanId;
                return this;
            }

            /// <summary>
            /// Zero or negative prices are replaced by 1 instead of being rejected, so SetPrice(0)
            /// and SetPrice(-4) both store "1", while SetPrice(250) stores "250".
            /// </summary>
            public SubscriptionOrderData SetPrice(
                int price)
            {
                if (price <= 0)
                {
                    price = 1;
                }

                Price = price.ToString(CultureInfo.InvariantCulture);
                return this;
            }

            /// <summary>
            /// Values of 0 or below become 1 before formatting, as in the int overload.
            /// </summary>
            public SubscriptionOrderData SetPrice(
                double price)
            {
                if (price <= 0)
                {
                    price = 1;
                }

                Price = price.ToString();
                return this;
            }

            /// <summary>
            /// Accepts null; CreateSubscriptionOrder then rejects data whose FreeTrialPeriod is
            /// null.
            /// </summary>
            public SubscriptionOrderData SetFreeTrialPeriod(
                PeriodInfo periodInfo)
            {
                FreeTrialPeriod = periodInfo;
                return this;
            }

            /// <summary>
            /// Accepts null; CreateSubscriptionOrder then rejects data whose ChargePeriod is null.
            /// </summary>
            public SubscriptionOrderData SetChargePeriod(
                PeriodInfo periodInfo)
            {
                ChargePeriod = periodInfo;
                return this;
            }

            /// <summary>
            /// Counts below 1 are raised to 1, so SetNumberOfChargePeriod(0) stores 1 and the value
            /// always passes the later check of more than 0.
            /// </summary>
            public SubscriptionOrderData SetNumberOfChargePeriod(
                int numberOfChargePeriod)
            {
                if (numberOfChargePeriod < 1)
                {
                    numberOfChargePeriod = 1;
                }
                NumberOfChargePeriod = numberOfChargePeriod;
                return this;
            }
        }

        /// <summary>
        /// Data for an existing subscription order. Unlike SubscriptionOrderData, every property
        /// has a public setter and no clamping.
        /// </summary>
        public class SubscriptionOrderInfo
        {
            public string AppId { get; set; }

            public string Currency { get; set; }

            public PeriodInfo ChargePeriod { get; set; }

            public PeriodInfo FreeTrialPeriod { get; set; }

            public int NumberOfChargePeriod { get; set; }

            public string OrderId { get; set; }

            public string PlanId { get; set; }

            public string PlanName { get; set; }

            public string Price { get; set; }

            public SubscriptionOrderStatus Status { get; set; }

            public string SubscriptionId { get; set; }

            public long SubscribedTimestamp { get; set; }
        }

        /// <summary>
        /// Outcomes of a cancellation. Unknown (0) is what a freshly constructed result holds,
        /// which is what callers see after a hook exception; the wrappers set InvalidData
        /// themselves, and the other values are left for implementations.
        /// </summary>
        public enum CancelSubscriptionStatus
        {
            Unknown = 0,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            SubscriptionNotAvailable,
        }

        /// <summary>
        /// Outcomes of creating a purchase order. Unknown is the default after a hook failure, and
        /// InvalidData is set by the argument checks.
        /// </summary>
        public enum CreatePurchaseOrderStatus
        {
            Unknown = 0,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            PurchaseNotAvailable,
        }

        /// <summary>
        /// Outcomes of creating a subscription order. Unknown and InvalidData have the same roles
        /// as in the other status enums.
        /// </summary>
        public enum CreateSubscriptionOrderStatus
        {
            Unknown = 0,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable,
        }

        /// <summary>
        /// Outcomes of a public-key lookup; Unknown is left in place when the hook throws.
        /// </summary>
        public enum GetPublicKeyStatus
        {
            Unknown = 0,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            PublicKeyNotAvailable,
        }

        /// <summary>
        /// Outcomes of a purchase-order listing; a blank appId gives InvalidData.
        /// </summary>
        public enum GetPurchaseOrderListStatus
        {
            Unknown = 0,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable,
        }

        /// <summary>
        /// Outcomes of a single purchase-order lookup.
        /// </summary>
        public enum GetPurchaseOrderStatus
        {
            Unknown = 0,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            PurchaseNotAvailable,
        }

        /// <summary>
        /// Outcomes of a subscription-order listing. The wrappers never set InvalidData here,
        /// because they perform no argument checks for this operation.
        /// </summary>
        public enum GetSubscriptionOrderListStatus
        {
            Unknown = 0,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable,
        }

        /// <summary>
        /// Units for PeriodInfo. The Description texts are what ConvertPeriodTypeFrom matches
        /// against, and Month, being 0, is both the property default and the fallback.
        /// </summary>
        public enum PeriodType
        {
            [Description("month")]
            Month = 0,

            [Description("day")]
            Day,
        }

        /// <summary>
        /// Lifecycle states of a purchase order, also used as the filter argument of
        /// GetPurchaseOrderList. Each value carries a lowercase Description text.
        /// </summary>
        public enum PurchaseOrderStatus
        {
            [Description("unknown")]
             Unknown = 0,

            [Description("created")]
            Created,

            [Description("processing")]
            Processing,

            [Description("failure")]
            Failure,

            [Description("success")]
            Success,

            [Description("expired")]
            Expired,
        }

        /// <summary>
        /// Outcomes of paying for a purchase order; InvalidData comes from a missing order, AppId
        /// or PurchaseId.
        /// </summary>
        public enum PurchaseStatus
        {
            Unknown = 0,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable,
        }

        /// <summary>
        /// Outcomes of subscribing; InvalidData comes from a missing order or SubscriptionId.
        /// </summary>
        public enum SubscribeStatus
        {
            Unknown = 0,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable,
        }

        /// <summary>
        /// Lifecycle states of a subscription order, each with a lowercase Description text;
        /// NonRenewing's text is "non-renewing".
        /// </summary>
        public enum SubscriptionOrderStatus
        {
            [Description("unknown")]
            Unknown = 0,

            [Description("created")]
            Created,

            [Description("processing")]
            Processing,

            [Description("failure")]
            Failure,

            [Description("non-renewing")]
            NonRenewing,

            [Description("success")]
            Success,

            [Description("expired")]
            Expired,
        }
    }
}
