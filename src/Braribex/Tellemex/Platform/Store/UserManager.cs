/*
 * Defines an abstract front end for friend, profile, user-search and social-event operations, with
 * a status enum and a result class for each operation and a synchronous and an asynchronous entry
 * point for each. A public method first checks any argument rules it has and returns an
 * InvalidData result when one fails; otherwise it delegates to a protected abstract On... hook
 * that a subclass implements. An exception from a hook is logged under the public method's name
 * and swallowed, so the caller gets a freshly built result whose status is Unknown (0), whose
 * anchor is -1 and whose lists are empty. SetAccount passes credentials to OnSetAccount and
 * returns the instance that hook yields.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Subclasses supply only the On... hooks; argument checks and exception logging stay in the
    /// public wrappers here, so a hook can throw without the exception reaching callers.
    /// </summary>
    internal abstract class UserManager : ServiceManagerFactory.IIdentifiable
    {
        /// <summary>
        /// Each status enum starts at Unknown = 0, which is the value a newly constructed result
        /// carries, and therefore the status returned when a hook throws.
        /// </summary>
        public enum AcceptFriendRequestStatus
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
            RequestNotExist,
            UserNotEnroll,
            UserFriendReachMax,
            PublicIdFriendReachMax,
            FriendAlready
        }

        /// <summary>
        /// Beyond the shared network, token and server values, this enum adds the outcomes that
        /// apply only to sending a request, such as SendRequestToSelf or PublicIdSetPrivate.
        /// </summary>
        public enum CreateFriendRequestStatus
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
            SendRequestToSelf,
            UserFriendReachMax,
            PublicIdFriendReachMax,
            UserRequestAlready,
            OtherSideRequestAlready,
            UserNotEnroll,
            PublicIdNotFound,
            PublicIdSetPrivate,
            FriendAlready
        }

        public enum DeleteFriendStatus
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
            NotFriend,
            UserNotEnroll
        }

        public enum GetFriendListStatus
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
            UserNotEnroll
        }

        public enum GetSocialEventListStatus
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
            UserNotEnroll
        }

        /// <summary>
        /// Filter for event expiry; All and Unknown share the value 0, so a default-valued field
        /// means no expiry filter.
        /// </summary>
        public enum SocialEventExpiration
        {
            All = 0,
            Unknown = All,
            /// <summary>
            /// The Description texts are attached only to Expired (1) and Unexpired (2); the 0
            /// members have none.
            /// </summary>
            [System.ComponentModel.Description("true")]
            Expired,
            [System.ComponentModel.Description("false")]
            Unexpired,
        }

        public enum GetUserProfileStatus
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
            UserNotEnroll,
            PublicIdNotFound
        }

        public enum PullSocialEventCountStatus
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
            UserNotEnroll
        }

        public enum RejectFriendRequestStatus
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
            RequestNotExist,
            UserNotEnroll,
            FriendAlready
        }

        public enum SearchUserListStatus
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
            UserNotEnroll
        }

        public enum SetSocialEventStatusStatus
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
            UserNotEnroll
        }

        /// <summary>
        /// The 0 members All and Unknown are aliases; SetSocialEventStatus refuses this value as a
        /// target status because it is not one concrete state.
        /// </summary>
        public enum SocialEventStatus
        {
            All = 0,
            Unknown = All,
            [System.ComponentModel.Description("read")]
            Read,
            [System.ComponentModel.Description("unread")]
            Unread,
            [System.ComponentModel.Description("dismiss")]
            Dismiss,
        }

        /// <summary>
        /// As with the other social-event enums, All and Unknown are both 0, and the Description
        /// texts are attached only to the two concrete types.
        /// </summary>
        public enum SocialEventType
        {
            All = 0,
            Unknown = All,
            [System.ComponentModel.Description("friendRequest")]
            FriendRequest,
            [System.ComponentModel.Description("gameRequest")]
            JoinGameRequest,
        }

        /// <summary>
        /// Result objects are plain holders; a new instance carries status Unknown until a hook
        /// fills it in.
        /// </summary>
        public class AcceptFriendRequestResult
        {
            public AcceptFriendRequestStatus Status { get; set; }
        }

        public class CreateFriendRequestResult
        {
            public CreateFriendRequestStatus Status { get; set; }
        }

        public class DeleteFriendResult
        {
            public DeleteFriendStatus Status { get; set; }
        }

        public class GetFriendListResult
        {
            /// <summary>
            /// Stays -1 unless the hook sets it, which is also what a caller receives after a hook
            /// throws.
            /// </summary>
            public int Anchor { get; set; } = -1;
            /// <summary>
            /// Initialized to an empty list so that the default result returned on failure can be
            /// iterated without a null check.
            /// </summary>
            public List<UserInfo> FriendList { get; set; } = new List<UserInfo>();
            public GetFriendListStatus Status { get; set; }
        }

        public class GetSocialEventListResult
        {
            public int Anchor { get; set; } = -1;
            public List<SocialEvent> EventList { get; set; } = new List<SocialEvent>();
            public GetSocialEventListStatus Status { get; set; }
        }

        public class GetUserProfileResult
        {
            public UserInfo Profile { get; set; }
            public GetUserProfileStatus Status { get; set; }
        }

        public class PullSocialEventCountResult
        {
            public int Count { get; set; }
            public PullSocialEventCountStatus Status { get; set; }
        }

        public class RejectFriendRequestResult
        {
            public RejectFriendRequestStatus Status { get; set; }
        }

        public class SearchUserListResult
        {
            public int Anchor { get; set; } = -1;
            public List<UserInfo> SearchUserList { get; set; } = new List<UserInfo>();
            public SearchUserListStatus Status { get; set; }
        }

        public class SetSocialEventStatusResult
        {
            public SetSocialEventStatusStatus Status { get; set; }
        }

        /// <summary>
        /// Every reference member except EventUri starts non-null (empty Id, blank Sender), so a
        /// partially filled event stays safe to read.
        /// </summary>
        public class SocialEvent
        {
            public string Id { get; set; } = string.Empty;
            public Uri EventUri { get; set; }
            public UserInfo Sender { get; set; } = new UserInfo();
            public SocialEventStatus Status { get; set; }
            public SocialEventType Type { get; set; }
        }

        /// <summary>
        /// String members default to empty rather than null, and FriendCount and IsFriend default
        /// to 0 and false.
        /// </summary>
        public class UserInfo
        {
            public string Avatar { get; set; } = string.Empty;
            public int FriendCount { get; set; }
            public bool IsFriend { get; set; }
            public string PublicId { get; set; } = string.Empty;
            public string UserName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Asynchronous hooks receive arguments that have already passed the wrapper's checks; for
        /// example, targetPublicId is never null or whitespace here.
        /// </summary>
        protected abstract Task<AcceptFriendRequestResult> OnAcceptFriendRequestAsync(string targetPublicId);
        protected abstract Task<CreateFriendRequestResult> OnCreateFriendRequestAsync(string targetPublicId);
        protected abstract Task<DeleteFriendResult> OnDeleteFriendAsync(string targetPublicId);
        protected abstract Task<GetFriendListResult> OnGetFriendListAsync(ServiceManagerFactory.SyncType syncType, string appId);
        protected abstract Task<GetSocialEventListResult> OnGetSocialEventListAsync(ServiceManagerFactory.SyncType syncType, List<SocialEventStatus> statusList, SocialEventType type, SocialEventExpiration expiration, string appId);
        protected abstract Task<GetUserProfileResult> OnGetUserProfileAsync(ServiceManagerFactory.SyncType syncType, string publicId);
        protected abstract Task<PullSocialEventCountResult> OnPullSocialEventCountAsync(List<SocialEventStatus> statusList, SocialEventType type);
        protected abstract Task<RejectFriendRequestResult> OnRejectFriendRequestAsync(string targetPublicId);
        protected abstract Task<SearchUserListResult> OnSearchUserListAsync(string keyword);
        protected abstract Task<SetSocialEventStatusResult> OnSetSocialEventStatusAsync(List<string> eventIdList, SocialEventStatus status);

        /// <summary>
        /// Synchronous hooks mirror the asynchronous ones one for one and receive the same
        /// pre-checked arguments from their wrappers.
        /// </summary>
        protected abstract AcceptFriendRequestResult OnAcceptFriendRequest(string targetPublicId);
        protected abstract CreateFriendRequestResult OnCreateFriendRequest(string targetPublicId);
        protected abstract DeleteFriendResult OnDeleteFriend(string targetPublicId);
        protected abstract GetFriendListResult OnGetFriendList(ServiceManagerFactory.SyncType syncType, string appId);
        protected abstract GetSocialEventListResult OnGetSocialEventList(ServiceManagerFactory.SyncType syncType, List<SocialEventStatus> statusList, SocialEventType type, SocialEventExpiration expiration, string appId);
        protected abstract GetUserProfileResult OnGetUserProfile(ServiceManagerFactory.SyncType syncType, string publicId);
        protected abstract PullSocialEventCountResult OnPullSocialEventCount(List<SocialEventStatus> statusList, SocialEventType type);
        protected abstract RejectFriendRequestResult OnRejectFriendRequest(string targetPublicId);
        protected abstract SearchUserListResult OnSearchUserList(string keyword);
        protected abstract SetSocialEventStatusResult OnSetSocialEventStatus(List<string> eventIdList, SocialEventStatus status);

        /// <summary>
        /// Rejects a null, empty or whitespace id with InvalidData and does not call the hook;
        /// otherwise returns the hook's result, or the default Unknown result if the hook throws.
        /// </summary>
        public async Task<AcceptFriendRequestResult> AcceptFriendRequestAsync(string targetPublicId)
        {
            if (string.IsNullOrWhiteSpace(targetPublicId))
            {
                return new AcceptFriendRequestResult
                {
                    Status = AcceptFriendRequestStatus.InvalidData
                };
            }

            // Default value kept if the hook throws, so the caller sees status Unknown rather than
            // an exception.
            var result = new AcceptFriendRequestResult();
            try
            {
                // ConfigureAwait(false) lets the continuation run without returning to the
                // caller's synchronization context.
                result = await OnAcceptFriendRequestAsync(targetPublicId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The exception text is logged with the public method name as the tag, then
                // swallowed.
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "AcceptFriendRequestAsync");
            }

            return result;
        }

        /// <summary>
        /// Same shape as AcceptFriendRequestAsync: a blank id gives InvalidData, and a hook
        /// exception gives the default Unknown result.
        /// </summary>
        public async Task<CreateFriendRequestResult> CreateFriendRequestAsync(string targetPublicId)
        {
            if (string.IsNullOrWhiteSpace(targetPublicId))
            {
                return new CreateFriendRequestResult
                {
                    Status = CreateFriendRequestStatus.InvalidData
                };
            }

            var result = new CreateFriendRequestResult();
            try
            {
                result = await OnCreateFriendRequestAsync(targetPublicId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "CreateFriendRequestAsync");
            }

            return result;
        }

        /// <summary>
        /// A blank id gives InvalidData without reaching the hook; a hook exception is logged and
        /// the default Unknown result is returned.
        /// </summary>
        public async Task<DeleteFriendResult> DeleteFriendAsync(string targetPublicId)
        {
            if (string.IsNullOrWhiteSpace(targetPublicId))
            {
                return new DeleteFriendResult
                {
                    Status = DeleteFriendStatus.InvalidData
                };
            }

            var result = new DeleteFriendResult();
            try
            {
                result = await OnDeleteFriendAsync(targetPublicId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "DeleteFriendAsync");
            }

            return result;
        }

        /// <summary>
        /// Convenience overload: passes a null status list, type All, expiry All and no appId, so
        /// the appId rule in GetSocialEventListAsync never rejects it.
        /// </summary>
        public async Task<GetSocialEventListResult> GetAllSocialEventListAsync(ServiceManagerFactory.SyncType syncType)
        {
            return await GetSocialEventListAsync(syncType, null, SocialEventType.All, SocialEventExpiration.All, null).ConfigureAwait(false);
        }

        /// <summary>
        /// No argument check is made here; appId defaults to null and is passed through as given.
        /// </summary>
        public async Task<GetFriendListResult> GetFriendListAsync(ServiceManagerFactory.SyncType syncType, string appId = null)
        {
            // If the hook throws, the caller gets Anchor -1, an empty FriendList and status
            // Unknown.
            var result = new GetFriendListResult();
            try
            {
                result = await OnGetFriendListAsync(syncType, appId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "GetFriendListAsync");
            }

            return result;
        }

        /// <summary>
        /// Only the combination of FriendRequest with a non-blank appId is rejected; statusList may
        /// be null and is passed to the hook unchanged.
        /// </summary>
        public async Task<GetSocialEventListResult> GetSocialEventListAsync(ServiceManagerFactory.SyncType syncType, List<SocialEventStatus> statusList, SocialEventType type, SocialEventExpiration expiration, string appId)
        {
            // For example, type FriendRequest with appId "x" returns InvalidData, while type
            // JoinGameRequest or All with the same appId reaches the hook.
            if (type == SocialEventType.FriendRequest && !string.IsNullOrWhiteSpace(appId))
            {
                return new GetSocialEventListResult
                {
                    Status = GetSocialEventListStatus.InvalidData
                };
            }

            // Default result with Anchor -1 and an empty EventList, returned if the hook throws.
            var result = new GetSocialEventListResult();
            try
            {
                result = await OnGetSocialEventListAsync(syncType, statusList, type, expiration, appId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "GetSocialEventListAsync");
            }

            return result;
        }

        /// <summary>
        /// Asks the hook for the current account's profile by passing a null publicId.
        /// </summary>
        public async Task<GetUserProfileResult> GetUserProfileAsync(ServiceManagerFactory.SyncType syncType)
        {
            var result = new GetUserProfileResult();
            try
            {
                // A null publicId is the only difference from GetUserProfileWithAsync, which
                // passes the caller's id.
                result = await OnGetUserProfileAsync(syncType, null).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "GetUserProfileAsync");
            }

            return result;
        }

        /// <summary>
        /// The publicId is not checked here, so a null or blank id reaches the hook as given.
        /// </summary>
        public async Task<GetUserProfileResult> GetUserProfileWithAsync(ServiceManagerFactory.SyncType syncType, string publicId)
        {
            var result = new GetUserProfileResult();
            try
            {
                result = await OnGetUserProfileAsync(syncType, publicId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "GetUserProfileWithAsync");
            }

            return result;
        }

        /// <summary>
        /// Counts across every type by passing a null status list and SocialEventType.All.
        /// </summary>
        public async Task<PullSocialEventCountResult> PullAllSocialEventCountAsync()
        {
            return await PullSocialEventCountAsync(null, SocialEventType.All).ConfigureAwait(false);
        }

        /// <summary>
        /// No argument check; on a hook exception the result has Count 0 and status Unknown.
        /// </summary>
        public async Task<PullSocialEventCountResult> PullSocialEventCountAsync(List<SocialEventStatus> statusList, SocialEventType type)
        {
            var result = new PullSocialEventCountResult();
            try
            {
                result = await OnPullSocialEventCountAsync(statusList, type).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "PullSocialEventCountAsync");
            }

            return result;
        }

        /// <summary>
        /// A blank id gives InvalidData without reaching the hook; a hook exception yields the
        /// default Unknown result.
        /// </summary>
        public async Task<RejectFriendRequestResult> RejectFriendRequestAsync(string targetPublicId)
        {
            if (string.IsNullOrWhiteSpace(targetPublicId))
            {
                return new RejectFriendRequestResult
                {
                    Status = RejectFriendRequestStatus.InvalidData
                };
            }

            var result = new RejectFriendRequestResult();
            try
            {
                result = await OnRejectFriendRequestAsync(targetPublicId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "RejectFriendRequestAsync");
            }

            return result;
        }

        /// <summary>
        /// A blank keyword gives InvalidData without reaching the hook, so the hook never searches
        /// on an empty string.
        /// </summary>
        public async Task<SearchUserListResult> SearchUserListAsync(string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return new SearchUserListResult
                {
                    Status = SearchUserListStatus.InvalidData
                };
            }

            // Returned with Anchor -1 and an empty SearchUserList if the hook throws.
            var result = new SearchUserListResult();
            try
            {
                result = await OnSearchUserListAsync(keyword).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "SearchUserListAsync");
            }

            return result;
        }

        /// <summary>
        /// Checks run in order: status All or a null list gives InvalidData, an empty list gives
        /// Ok, and only a non-empty list reaches the hook.
        /// </summary>
        public async Task<SetSocialEventStatusResult> SetSocialEventStatusAsync(List<string> eventIdList, SocialEventStatus status)
        {
            // All is not a concrete state to set, and a null list has no ids to act on, so both
            // count as invalid data.
            if (status == SocialEventStatus.All || eventIdList == null)
            {
                return new SetSocialEventStatusResult
                {
                    Status = SetSocialEventStatusStatus.InvalidData
                };
            }

            // Zero ids leave nothing to change, so Ok is returned without calling the hook; for
            // example, an empty list with status Read returns Ok at once.
            if (eventIdList.Count == 0)
            {
                return new SetSocialEventStatusResult
                {
                    Status = SetSocialEventStatusStatus.Ok
                };
            }

            // Default Unknown result, returned if the hook throws.
            var result = new SetSocialEventStatusResult();
            try
            {
                result = await OnSetSocialEventStatusAsync(eventIdList, status).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "SetSocialEventStatusAsync");
            }

            return result;
        }

        /// <summary>
        /// Synchronous twin of AcceptFriendRequestAsync with the same blank-id check and the same
        /// handling of exceptions.
        /// </summary>
        public AcceptFriendRequestResult AcceptFriendRequest(string targetPublicId)
        {
            if (string.IsNullOrWhiteSpace(targetPublicId))
            {
                return new AcceptFriendRequestResult
                {
                    Status = AcceptFriendRequestStatus.InvalidData
                };
            }

            var result = new AcceptFriendRequestResult();
            try
            {
                // Runs on the calling thread; any exception is logged and the default Unknown
                // result is returned.
                result = OnAcceptFriendRequest(targetPublicId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "AcceptFriendRequest");
            }

            return result;
        }

        /// <summary>
        /// Synchronous twin of CreateFriendRequestAsync: a blank id gives InvalidData, and a hook
        /// exception yields the default Unknown result.
        /// </summary>
        public CreateFriendRequestResult CreateFriendRequest(string targetPublicId)
        {
            if (string.IsNullOrWhiteSpace(targetPublicId))
            {
                return new CreateFriendRequestResult
                {
                    Status = CreateFriendRequestStatus.InvalidData
                };
            }

            var result = new CreateFriendRequestResult();
            try
            {
                result = OnCreateFriendRequest(targetPublicId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "CreateFriendRequest");
            }

            return result;
        }

        /// <summary>
        /// Synchronous twin of DeleteFriendAsync with the same blank-id rule.
        /// </summary>
        public DeleteFriendResult DeleteFriend(string targetPublicId)
        {
            if (string.IsNullOrWhiteSpace(targetPublicId))
            {
                return new DeleteFriendResult
                {
                    Status = DeleteFriendStatus.InvalidData
                };
            }

            var result = new DeleteFriendResult();
            try
            {
                result = OnDeleteFriend(targetPublicId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "DeleteFriend");
            }

            return result;
        }

        /// <summary>
        /// Same defaults as GetAllSocialEventListAsync: null status list, All type, All expiry and
        /// no appId.
        /// </summary>
        public GetSocialEventListResult GetAllSocialEventList(ServiceManagerFactory.SyncType syncType)
        {
            return GetSocialEventList(syncType, null, SocialEventType.All, SocialEventExpiration.All, null);
        }

        /// <summary>
        /// No argument check; a hook exception leaves Anchor -1, an empty FriendList and status
        /// Unknown.
        /// </summary>
        public GetFriendListResult GetFriendList(ServiceManagerFactory.SyncType syncType, string appId = null)
        {
            var result = new GetFriendListResult();
            try
            {
                result = OnGetFriendList(syncType, appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "GetFriendList");
            }

            return result;
        }

        /// <summary>
        /// Applies the same FriendRequest-with-appId rejection as the asynchronous version before
        /// calling the hook.
        /// </summary>
        public GetSocialEventListResult GetSocialEventList(ServiceManagerFactory.SyncType syncType, List<SocialEventStatus> statusList, SocialEventType type, SocialEventExpiration expiration, string appId)
        {
            // A blank or whitespace appId counts as absent, so FriendRequest with appId " " still
            // reaches the hook.
            if (type == SocialEventType.FriendRequest && !string.IsNullOrWhiteSpace(appId))
            {
                return new GetSocialEventListResult
                {
                    Status = GetSocialEventListStatus.InvalidData
                };
            }

            var result = new GetSocialEventListResult();
            try
            {
                result = OnGetSocialEventList(syncType, statusList, type, expiration, appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "GetSocialEventList");
            }

            return result;
        }

        /// <summary>
        /// Passes a null publicId to request the current account's profile, as GetUserProfileAsync
        /// does.
        /// </summary>
        public GetUserProfileResult GetUserProfile(ServiceManagerFactory.SyncType syncType)
        {
            var result = new GetUserProfileResult();
            try
            {
                result = OnGetUserProfile(syncType, null);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "GetUserProfile");
            }

            return result;
        }

        /// <summary>
        /// The publicId reaches the hook without any check.
        /// </summary>
        public GetUserProfileResult GetUserProfileWith(ServiceManagerFactory.SyncType syncType, string publicId)
        {
            var result = new GetUserProfileResult();
            try
            {
                result = OnGetUserProfile(syncType, publicId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "GetUserProfileWith");
            }

            return result;
        }

        /// <summary>
        /// Passes a null status list and SocialEventType.All to count every event.
        /// </summary>
        public PullSocialEventCountResult PullAllSocialEventCount()
        {
            return PullSocialEventCount(null, SocialEventType.All);
        }

        /// <summary>
        /// No argument check; Count stays 0 and status Unknown if the hook throws.
        /// </summary>
        public PullSocialEventCountResult PullSocialEventCount(List<SocialEventStatus> statusList, SocialEventType type)
        {
            var result = new PullSocialEventCountResult();
            try
            {
                result = OnPullSocialEventCount(statusList, type);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "PullSocialEventCount");
            }

            return result;
        }

        /// <summary>
        /// Synchronous twin of RejectFriendRequestAsync with the same blank-id rule.
        /// </summary>
        public RejectFriendRequestResult RejectFriendRequest(string targetPublicId)
        {
            if (string.IsNullOrWhiteSpace(targetPublicId))
            {
                return new RejectFriendRequestResult
                {
                    Status = RejectFriendRequestStatus.InvalidData
                };
            }

            var result = new RejectFriendRequestResult();
            try
            {
                result = OnRejectFriendRequest(targetPublicId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "RejectFriendRequest");
            }

            return result;
        }

        /// <summary>
        /// A blank keyword gives InvalidData without reaching the hook.
        /// </summary>
        public SearchUserListResult SearchUserList(string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return new SearchUserListResult
                {
                    Status = SearchUserListStatus.InvalidData
                };
            }

            var result = new SearchUserListResult();
            try
            {
                result = OnSearchUserList(keyword);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "SearchUserList");
            }

            return result;
        }

        /// <summary>
        /// A null account leaves the manager as it is and returns this instance, which lets calls
        /// be chained.
        /// </summary>
        public ServiceManagerFactory.IIdentifiable SetAccount(Account account)
        {
            if (account == null)
            {
                return this;
            }

            // Typed as UserManager, so the hook may return this instance or another one; if it
            // throws, this instance is returned.
            var result = this;
            try
            {
                // The returned instance, not necessarily this one, is what the caller should use
                // afterwards.
                result = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "SetAccount");
            }

            return result;
        }

        /// <summary>
        /// Both the id and the token must be non-blank; if either is missing, the call does nothing
        /// and returns this instance.
        /// </summary>
        public ServiceManagerFactory.IIdentifiable SetAccount(string accountId, string accountToken)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            // Falls back to this instance when the hook throws, so the caller always gets a
            // non-exception result.
            var result = this;
            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "SetAccount");
            }

            return result;
        }

        /// <summary>
        /// Same order of checks as the asynchronous version: invalid status or null list, then
        /// empty list returns Ok, then the hook.
        /// </summary>
        public SetSocialEventStatusResult SetSocialEventStatus(List<string> eventIdList, SocialEventStatus status)
        {
            if (status == SocialEventStatus.All || eventIdList == null)
            {
                return new SetSocialEventStatusResult
                {
                    Status = SetSocialEventStatusStatus.InvalidData
                };
            }

            // An empty list returns Ok without calling OnSetSocialEventStatus.
            if (eventIdList.Count == 0)
            {
                return new SetSocialEventStatusResult
                {
                    Status = SetSocialEventStatusStatus.Ok
                };
            }

            var result = new SetSocialEventStatusResult();
            try
            {
                result = OnSetSocialEventStatus(eventIdList, status);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(UserManager)).Error(e.ToString(), "SetSocialEventStatus");
            }

            return result;
        }

        /// <summary>
        /// Called only with a non-null account; the returned UserManager becomes the result of
        /// SetAccount.
        /// </summary>
        protected abstract UserManager OnSetAccount(Account account);
        /// <summary>
        /// Called only when both the id and the token are non-blank.
        /// </summary>
        protected abstract UserManager OnSetAccount(string accountId, string accountToken);
    }
}
