/*
 * Wraps a set of abstract event-service operations so callers never see an exception. Each public
 * method checks its input, calls the matching protected On* hook that a subclass implements, and
 * catches and logs anything the hook throws. It then returns a fallback: an Unknown-status result,
 * an empty list, false, or the manager itself. Subclasses push incoming events through
 * NotifyServiceEventReceived, which hands only the event's Data string to OnServiceEventReceived
 * subscribers on a thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;
using IIdentifiable = Braribex.Tellemex.Platform.Identity.ServiceManagerFactory.IIdentifiable;

namespace Braribex.Tellemex.Platform.Event {
    internal abstract class ServiceEventManager : IIdentifiable {
        /// <summary>
        /// Unknown is the first member, so it is the default value and the status a freshly
        /// constructed result reports.
        /// </summary>
        public enum GetAvailableChannelListStatus {
            Unknown,
            Ok,
            InvalidData,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable,
        }

        public class GetAvailableChannelListResult {
            public GetAvailableChannelListStatus Status { get; set; }
            /// <summary>
            /// A freshly constructed result starts with an empty list rather than null.
            /// </summary>
            public List<string> ChannelList { get; set; } = new List<string>();
        }

        public class ServiceEvent {
            public string Data { get; set; } = string.Empty;
        }

        public async Task<GetAvailableChannelListResult> GetAvailableChannelListAsync(string clientType) {
            // A blank client type is answered with InvalidData without calling the hook.
            if (string.IsNullOrWhiteSpace(clientType)) {
                return new GetAvailableChannelListResult {
                    Status = GetAvailableChannelListStatus.InvalidData
                };
            }

            // If the hook throws, this fallback is returned: Status Unknown and an empty
            // ChannelList.
            var result = new GetAvailableChannelListResult();
            try {
                // An exception from the awaited task surfaces here and is caught below, and
                // ConfigureAwait(false) lets the continuation run without the captured context.
                result = await OnGetAvailableChannelListAsync(clientType).ConfigureAwait(false);
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManager)).Error(e.ToString(), "GetAvailableChannelListAsync");
            }
            return result;
        }

        /// <summary>
        /// Handlers are invoked from a thread-pool task started by NotifyServiceEventReceived, not
        /// on the caller's thread.
        /// </summary>
        public event Action<string> OnServiceEventReceived;

        public IIdentifiable SetAccount(Account account) {
            // A null account returns this manager unchanged and the hook is not called.
            if (account == null) {
                return this;
            }

            // The hook may return a different manager, so callers should keep the returned value;
            // if the hook throws, this manager is returned instead.
            var result = this as IIdentifiable;
            try {
                result = OnSetAccount(account);
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManager)).Error(e.ToString(), "SetAccount");
            }
            return result;
        }

        public IIdentifiable SetAccount(string accountId, string accountToken) {
            // Both values must be non-blank, otherwise this manager is returned unchanged.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken)) {
                return this;
            }

            var result = this as IIdentifiable;
            try {
                result = OnSetAccount(accountId, accountToken);
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManager)).Error(e.ToString(), "SetAccount");
            }
            return result;
        }

        /// <summary>
        /// Synchronous counterpart of GetAvailableChannelListAsync with the same InvalidData and
        /// Unknown fallbacks.
        /// </summary>
        public GetAvailableChannelListResult GetAvailableChannelList(string clientType) {
            if (string.IsNullOrWhiteSpace(clientType)) {
                return new GetAvailableChannelListResult {
                    Status = GetAvailableChannelListStatus.InvalidData
                };
            }

            var result = new GetAvailableChannelListResult();
            try {
                result = OnGetAvailableChannelList(clientType);
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManager)).Error(e.ToString(), "GetAvailableChannelList");
            }
            return result;
        }

        public List<string> GetSubscribedChannelList() {
            // An empty list is returned if the hook throws.
            var result = new List<string>();
            try {
                result = OnGetSubscribedChannelList();
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManager)).Error(e.ToString(), "GetSubscribedChannelList");
            }
            return result;
        }

        public bool Subscribe(string channel) {
            // A blank channel is logged as a warning and yields false without reaching the hook;
            // false is also returned when the hook throws.
            if (string.IsNullOrWhiteSpace(channel)) {
                Logger.GetInstance(typeof(ServiceEventManager)).Warn("Channel is null or white space!", "Subscribe");
                return false;
            }

            var result = false;
            try {
                result = OnSubscribe(channel);
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManager)).Error(e.ToString(), "Subscribe");
            }
            return result;
        }

        public bool UnsubscribeAll() {
            // Stays false if the hook throws.
            var result = false;
            try {
                result = OnUnsubscribeAll();
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManager)).Error(e.ToString(), "UnsubscribeAll");
            }
            return result;
        }
 
        public bool CancelSubscription(string channel) {
            // Same validation and fallback as Subscribe.
            if (string.IsNullOrWhiteSpace(channel)) {
                Logger.GetInstance(typeof(ServiceEventManager)).Warn("Channel is null or white space!", "CancelSubscription");
                return false;
            }

            var result = false;
            try {
                result = OnCancelSubscription(channel);
            } catch (Exception e) {
                Logger.GetInstance(typeof(ServiceEventManager)).Error(e.ToString(), "CancelSubscription");
            }
            return result;
        }

        protected void NotifyServiceEventReceived(ServiceEvent serviceEvent) {
            // A null event is dropped silently.
            if (serviceEvent == null) {
                return;
            }

            // Handlers run on a separate task, so a slow handler does not block the subclass that
            // raised the event. Their exceptions are logged inside the task instead of escaping.
            Task.Run(() => {
                try {
                    // The null-conditional call reads the delegate once, so an empty subscriber
                    // list simply skips the invocation.
                    OnServiceEventReceived?.Invoke(serviceEvent.Data);
                } catch (Exception e) {
                    Logger.GetInstance(typeof(ServiceEventManager)).Error(e.ToString(), "NotifyServiceEventReceived");
                }
            });
        }

        /// <summary>
        /// Only subclasses can construct a manager.
        /// </summary>
        protected ServiceEventManager() {
            // empty
        }

        /// <summary>
        /// Exceptions thrown by these hooks are caught and logged by the public wrappers above.
        /// </summary>
        protected abstract Task<GetAvailableChannelListResult> OnGetAvailableChannelListAsync(string clientType);
        protected abstract ServiceEventManager OnSetAccount(Account account);
        protected abstract ServiceEventManager OnSetAccount(string accountId, string accountToken);
        protected abstract GetAvailableChannelListResult OnGetAvailableChannelList(string clientType);
        protected abstract List<string> OnGetSubscribedChannelList();
        protected abstract bool OnSubscribe(string channel);
        protected abstract bool OnUnsubscribeAll();
        protected abstract bool OnCancelSubscription(string channel);
    }
}
