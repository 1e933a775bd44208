/*
 * Defines the base for reading store notifications. The public Get and SetAccount methods check
 * their input, call a protected abstract hook that a subclass supplies, and turn any exception
 * into a logged error plus a fallback value. Fetches return a GetNotificationListResult whose list
 * holds NotificationInfo objects, each parsed from one JSON object. Sync and async fetches use
 * separate hooks, and both default to SyncType.UseCache when no sync type is given. SetAccount
 * returns the manager to use afterwards, which need not be the instance it was called on.
 */
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class NotificationManager
    {
        /// <summary>
        /// Zero is Unknown, so a result created with new and never filled in, as in the exception
        /// path of the fetch methods, reports Unknown.
        /// </summary>
        public enum GetNotificationStatus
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
        /// The Description texts are the exact strings ParseType compares against the JSON type
        /// field.
        /// </summary>
        public enum NotificationType
        {
            [Description("Unknown")]
            Unknown = 0,

            [Description("ACTIONABLE")]
            Actionable,

            [Description("DISPLAYABLE")]
            Displayable
        }

        public enum SyncType
        {
            UseCache = 0,
            FullSync
        }

        public class GetNotificationListResult
        {
            public long NextRetryTimeUtcInMilli { get; set; }
            /// <summary>
            /// Initialized to an empty list so the fallback results created by the fetch wrappers
            /// carry an empty list rather than null.
            /// </summary>
            public List<NotificationInfo> NotificationList { get; set; } = new List<NotificationInfo>();
            public string RawData { get; set; }
            public GetNotificationStatus Status { get; set; }
        }

        /// <summary>
        /// Wraps one notification JSON object; every property is filled once in the constructor and
        /// is read-only to outside code.
        /// </summary>
        public class NotificationInfo
        {
            /// <summary>
            /// Kept only so ToString can hand back the original JSON.
            /// </summary>
            private readonly JsonObject _data;

            public string Action { get; private set; }
            public long EndTimeUtcInMilli { get; private set; }
            public string EventId { get; private set; }
            public string Id { get; private set; }
            public string MessageText { get; private set; }
            public Uri PictureUrl { get; private set; }
            public long StartTimeUtcInMilli { get; private set; }
            public NotificationType Type { get; private set; }

            public NotificationInfo(JsonObject jsonObject)
            {
                _data = jsonObject;
                ParseData(_data);
            }

            /// <summary>
            /// A null object leaves every property at its default: null strings, zero times and
            /// Unknown type. Each value comes from a fixed JSON key, for example msgText into
            /// MessageText and picUrl into PictureUrl.
            /// </summary>
            private void ParseData(JsonObject data)
            {
                if (data == null)
                {
                    return;
                }

                Action = data.ParseString("action");
                EndTimeUtcInMilli = data.ParseLong("endTime");
                EventId = data.ParseString("eventId");
                Id = data.ParseString("id");
                MessageText = data.ParseString("msgText");
                PictureUrl = ParseUri(data.ParseString("picUrl"));
                StartTimeUtcInMilli = data.ParseLong("startTime");
                Type = ParseType(data.ParseString("type"));
            }

            /// <summary>
            /// Matching uses string.Equals, which is exact and case-sensitive, so "ACTIONABLE" maps
            /// to Actionable while "actionable" or any other text falls through to Unknown.
            /// </summary>
            private static NotificationType ParseType(string type)
            {
                if (string.IsNullOrWhiteSpace(type))
                {
                    return NotificationType.Unknown;
                }

                if (NotificationType.Actionable.GetDescription().Equals(type))
                {
                    return NotificationType.Actionable;
                }

                if (NotificationType.Displayable.GetDescription().Equals(type))
                {
                    return NotificationType.Displayable;
                }

                return NotificationType.Unknown;
            }

            /// <summary>
            /// Returns null for blank text or text the Uri constructor rejects, such as a relative
            /// path like "img/a.png". The rejection is logged, not thrown, so one bad picture link
            /// does not stop the rest of the notification from being parsed.
            /// </summary>
            private static Uri ParseUri(string uri)
            {
                if (string.IsNullOrWhiteSpace(uri))
                {
                    return null;
                }

                Uri parseUri = null;
                try
                {
                    parseUri = new Uri(uri);
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(NotificationInfo)).Error(e.ToString(), nameof(ParseUri));
                }

                return parseUri;
            }

            /// <summary>
            /// Gives the raw JSON text, or an empty string when the object was built from null.
            /// </summary>
            public override string ToString()
            {
                return _data?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Subclass hooks; the public wrappers below catch and log anything they throw.
        /// </summary>
        protected abstract Task<GetNotificationListResult> OnGetNotificationListAsync(SyncType syncType);
        protected abstract GetNotificationListResult OnGetNotificationList(SyncType syncType);

        protected abstract NotificationManager OnSetAccount(Account account);
        protected abstract NotificationManager OnSetAccount(string accountId, string accountToken);

        public Task<GetNotificationListResult> GetNotificationListAsync()
        {
            return GetNotificationListAsync(SyncType.UseCache);
        }

        /// <summary>
        /// If the hook throws, the pre-made empty result (Status Unknown, empty list) is returned.
        /// If the hook returns null, the final ?? swaps in a fresh empty result, so this method
        /// never returns null. ConfigureAwait(false) lets the continuation run without going back
        /// to the caller's synchronization context.
        /// </summary>
        public async Task<GetNotificationListResult> GetNotificationListAsync(SyncType syncType)
        {
            var result = new GetNotificationListResult();
            try
            {
                result = await OnGetNotificationListAsync(syncType).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(NotificationManager)).Error(e.ToString(), nameof(GetNotificationListAsync));
            }

            return result ?? new GetNotificationListResult();
        }

        public GetNotificationListResult GetNotificationList()
        {
            return GetNotificationList(SyncType.UseCache);
        }

        /// <summary>
        /// Same fallback rules as the async version: an exception or a null from the hook both
        /// yield an empty result with Status Unknown.
        /// </summary>
        public GetNotificationListResult GetNotificationList(SyncType syncType)
        {
            var result = new GetNotificationListResult();
            try
            {
                result = OnGetNotificationList(syncType);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(NotificationManager)).Error(e.ToString(), nameof(GetNotificationList));
            }

            return result ?? new GetNotificationListResult();
        }

        /// <summary>
        /// A null account is ignored and this instance is returned. Otherwise the hook decides
        /// which manager comes back; if it throws, this instance is returned unchanged.
        /// </summary>
        public NotificationManager SetAccount(Account account)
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
                Logger.GetInstance(typeof(NotificationManager)).Error(e.ToString(), nameof(SetAccount));
            }

            return result;
        }

        /// <summary>
        /// The id and the token must both be non-blank. If either is missing, nothing changes and
        /// this instance is returned.
        /// </summary>
        public NotificationManager SetAccount(string accountId, string accountToken)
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
                Logger.GetInstance(typeof(NotificationManager)).Error(e.ToString(), nameof(SetAccount));
            }

            return result;
        }
    }
}
