/*
 * Defines the abstract template for a content consent workflow: checking the consent form,
 * fetching the form with its categories and permissions, reading an app's title, and reading or
 * writing per-permission answers for an app ID and key. Every public method has a task-based and a
 * blocking twin that apply the same argument checks and then call the matching protected On...
 * hook that a subclass implements. Rejected arguments return a result whose Status names the
 * problem, and the hook is not called. An exception from the hook is logged and replaced by a
 * freshly constructed result whose Status is Unknown. SetAccount returns the instance the hook
 * produces, or this one on rejected input or failure.
 */
using Braribex.Tellemex.Platform.Globalization;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Store
{
    abstract class ContentConsentManager : ServiceManagerFactory.IIdentifiable
    {
        protected abstract Task<CheckContentConsentFormResult> OnCheckContentConsentFormAsync();
        protected abstract Task<GetContentConsentAnswerListResult> OnGetContentConsentAnswerListAsync(string appId, string appKey, List<string> permissionIdList);
        protected abstract Task<GetContentConsentFormResult> OnGetContentConsentFormAsync(ServiceManagerFactory.SyncType syncType);
        protected abstract Task<GetContentTitleResult> OnGetContentTitleAsync(ServiceManagerFactory.SyncType syncType, string appId, string appKey);
        protected abstract Task<SetContentConsentAnswerListResult> OnSetContentConsentAnswerListAsync(string appId, string appKey, List<Answer> answerList);
        protected abstract CheckContentConsentFormResult OnCheckContentConsentForm();
        protected abstract GetContentConsentAnswerListResult OnGetContentConsentAnswerList(string appId, string appKey, List<string> permissionIdList);
        protected abstract GetContentConsentFormResult OnGetContentConsentForm(ServiceManagerFactory.SyncType syncType);
        protected abstract GetContentTitleResult OnGetContentTitle(ServiceManagerFactory.SyncType syncType, string appId, string appKey);
        protected abstract ContentConsentManager OnSetAccount(Account account);
        protected abstract ContentConsentManager OnSetAccount(string accountId, string accountToken);
        protected abstract SetContentConsentAnswerListResult OnSetContentConsentAnswerList(string appId, string appKey, List<Answer> answerList);

        /// <summary>
        /// Unanswered is the enum's default value, so a new Answer starts as Unanswered and is
        /// refused by the SetContentConsentAnswerList methods until its Status is set to Agree or
        /// Disagree.
        /// </summary>
        public enum AnswerStatus
        {
            [Description("unanswered")]
            Unanswered,
            [Description("disagree")]
            Disagree,
            [Description("agree")]
            Agree
        }

        /// <summary>
        /// Unknown is the first member here, as in each status enum below, so it is the Status of
        /// any result created with new and left unset, including the fallback returned when a hook
        /// throws.
        /// </summary>
        public enum CheckContentConsentFormStatus
        {
            Unknown,
            Ok,
            InvalidResponse,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable
        }

        /// <summary>
        /// Besides coming from a hook, InvalidAppIdOrKey and InvalidPermissionId are set locally by
        /// the argument checks in GetContentConsentAnswerList and its async twin, before any hook
        /// runs.
        /// </summary>
        public enum GetContentConsentAnswerListStatus
        {
            Unknown,
            Ok,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable,
            InvalidPermissionId,
            InvalidAppIdOrKey
        }

        public enum GetContentConsentFormStatus
        {
            Unknown,
            Ok,
            InvalidResponse,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable
        }

        /// <summary>
        /// Besides coming from a hook, InvalidAppIdOrKey is set locally by GetContentTitle and its
        /// async twin when the ID or key is blank.
        /// </summary>
        public enum GetContentTitleStatus
        {
            Unknown,
            Ok,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable,
            DraftContentCurrently,
            InvalidAppIdOrKey
        }

        /// <summary>
        /// InvalidAppIdOrKey, InvalidPermissionId and InvalidAnswer are also set locally by the
        /// argument checks in SetContentConsentAnswerList and its async twin.
        /// </summary>
        public enum SetContentConsentAnswerListStatus
        {
            Unknown,
            Ok,
            InvalidResponse,
            InvalidToken,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable,
            InvalidPermissionId,
            InvalidAppIdOrKey,
            InvalidAnswer
        }

        public class CheckContentConsentFormResult
        {
            public CheckContentConsentFormStatus Status { get; set; }

            /// <summary>
            /// Checksum starts empty rather than null, so a failed check yields an empty string.
            /// </summary>
            public string Checksum { get; set; } = string.Empty;
        }

        public class GetContentConsentAnswerListResult
        {
            public GetContentConsentAnswerListStatus Status { get; set; }

            /// <summary>
            /// Starts as an empty list, which is what callers get back on rejected arguments or a
            /// hook exception.
            /// </summary>
            public List<Answer> AnswerList { get; set; } = new List<Answer>();
        }

        public class Answer
        {
            public AnswerStatus Status { get; set; }

            /// <summary>
            /// Id must be non-blank for an answer to pass the write checks; the empty default fails
            /// them.
            /// </summary>
            public string Id { get; set; } = string.Empty;
        }

        public class GetContentConsentFormResult
        {
            public GetContentConsentFormStatus Status { get; set; }

            public string Checksum { get; set; } = string.Empty;

            public List<Category> CategoryList { get; set; } = new List<Category>();
        }

        public class Category
        {
            /// <summary>
            /// Title and Content are constructed with these placeholder texts, so a category that
            /// never receives localized text still holds a marker string.
            /// </summary>
            public const string DefaultTitle = "[UNKNOWN TITLE]";
            public const string DefaultContent = "[UNKNOWN CONTENT]";
            public string Id { get; set; } = string.Empty;

            public MultilingualItem<string> Title { get; set; } = new MultilingualItem<string>(DefaultTitle);

            public MultilingualItem<string> Content { get; set; } = new MultilingualItem<string>(DefaultContent);

            public List<Permission> PermissionList { get; set; } = new List<Permission>();
        }

        public class Permission
        {
            public const string DefaultDescription = "[UNKNOWN PERMISSION]";
            public string Id { get; set; } = string.Empty;

            /// <summary>
            /// Defaults to true, so a permission reads as required unless the data sets it
            /// otherwise.
            /// </summary>
            public bool Required { get; set; } = true;

            /// <summary>
            /// Unlike the surrounding members this is a public field rather than a property,
            /// initialized with the placeholder description.
            /// </summary>
            public MultilingualItem<string> Description = new MultilingualItem<string>(DefaultDescription);
        }

        public class GetContentTitleResult
        {
            /// <summary>
            /// Placeholder used to construct Title, so a rejected or failed title lookup still
            /// carries this text.
            /// </summary>
            public const string DefaultTitle = "{App Title}";
            public long LastUpdateTimeInMilli { get; set; }

            public GetContentTitleStatus Status { get; set; }

            public MultilingualItem<string> Title { get; set; } = new MultilingualItem<string>(DefaultTitle);
        }

        public class SetContentConsentAnswerListResult
        {
            public SetContentConsentAnswerListStatus Status { get; set; }
        }

        public async Task<CheckContentConsentFormResult> CheckContentConsentFormAsync()
        {
            // Fallback for a hook exception: Status Unknown and an empty Checksum; the form check
            // takes no arguments, so there is no early rejection here.
            var result = new CheckContentConsentFormResult();
            try
            {
                // ConfigureAwait(false) avoids resuming on the caller's synchronization context; a
                // successful hook call replaces the fallback with whatever it returns.
                result = await OnCheckContentConsentFormAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentConsentManager)).Error(ex.ToString(), "CheckContentConsentFormAsync");
            }
            return result;
        }

        public async Task<GetContentConsentAnswerListResult> GetContentConsentAnswerListAsync(string appId, string appKey, List<string> permissionIdList)
        {
            // Checks run in order and the first failure wins: a blank ID or key gives
            // InvalidAppIdOrKey even when permissionIdList is also null.
            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(appKey))
            {
                return new GetContentConsentAnswerListResult
                {
                    Status = GetContentConsentAnswerListStatus.InvalidAppIdOrKey
                };
            }

            // A null list and an empty list (next check) both map to InvalidPermissionId; testing
            // null first keeps Any() from being called on null, which would throw outside the try
            // block.
            if (null == permissionIdList)
            {
                return new GetContentConsentAnswerListResult
                {
                    Status = GetContentConsentAnswerListStatus.InvalidPermissionId
                };
            }

            if (!permissionIdList.Any())
            {
                return new GetContentConsentAnswerListResult
                {
                    Status = GetContentConsentAnswerListStatus.InvalidPermissionId
                };
            }

            // Reached only with a non-blank ID and key and at least one permission ID; the
            // individual IDs are not tested for blanks here, unlike answer IDs on the write path.
            var result = new GetContentConsentAnswerListResult();
            try
            {
                result = await OnGetContentConsentAnswerListAsync(appId, appKey, permissionIdList).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentConsentManager)).Error(ex.ToString(), "GetContentConsentAnswerListAsync");
            }
            return result;
        }

        /// <summary>
        /// There is nothing to validate beyond the sync mode, which is passed to the hook
        /// unchanged.
        /// </summary>
        public async Task<GetContentConsentFormResult> GetContentConsentFormAsync(ServiceManagerFactory.SyncType syncType)
        {
            var result = new GetContentConsentFormResult();
            try
            {
                result = await OnGetContentConsentFormAsync(syncType).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentConsentManager)).Error(ex.ToString(), "GetContentConsentFormAsync");
            }
            return result;
        }

        public async Task<GetContentTitleResult> GetContentTitleAsync(ServiceManagerFactory.SyncType syncType, string appId, string appKey)
        {
            // A blank ID or key returns InvalidAppIdOrKey with the "{App Title}" placeholder and a
            // zero LastUpdateTimeInMilli, and the hook is not called.
            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(appKey))
            {
                return new GetContentTitleResult
                {
                    Status = GetContentTitleStatus.InvalidAppIdOrKey
                };
            }

            var result = new GetContentTitleResult();
            try
            {
                result = await OnGetContentTitleAsync(syncType, appId, appKey).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentConsentManager)).Error(ex.ToString(), "GetContentTitleAsync");
            }
            return result;
        }

        public async Task<SetContentConsentAnswerListResult> SetContentConsentAnswerListAsync(string appId, string appKey, List<Answer> answerList)
        {
            // check parameters
            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(appKey))
            {
                return new SetContentConsentAnswerListResult
                {
                    Status = SetContentConsentAnswerListStatus.InvalidAppIdOrKey
                };
            }

            // A null list maps to InvalidPermissionId rather than a separate status; testing it
            // first keeps the Any() calls below from receiving null.
            if (null == answerList)
            {
                return new SetContentConsentAnswerListResult
                {
                    Status = SetContentConsentAnswerListStatus.InvalidPermissionId
                };
            }

            // An empty list, or any answer with a blank Id, fails as InvalidPermissionId. Because
            // this runs before the Unanswered test, a list like [{Id = "", Agree}, {Id = "p1",
            // Unanswered}] reports InvalidPermissionId, not InvalidAnswer.
            if (!answerList.Any() || answerList.Any(a => string.IsNullOrWhiteSpace(a.Id)))
            {
                return new SetContentConsentAnswerListResult
                {
                    Status = SetContentConsentAnswerListStatus.InvalidPermissionId
                };
            }

            // Every answer must be Agree or Disagree; a single Unanswered entry rejects the whole
            // list, so the hook receives only fully answered lists.
            if (answerList.Any(a => a.Status == AnswerStatus.Unanswered))
            {
                return new SetContentConsentAnswerListResult
                {
                    Status = SetContentConsentAnswerListStatus.InvalidAnswer
                };
            }

            // A hook exception leaves this instance with Status Unknown, so callers cannot tell a
            // thrown error from an explicit Unknown returned by the hook.
            var result = new SetContentConsentAnswerListResult();
            try
            {
                result = await OnSetContentConsentAnswerListAsync(appId, appKey, answerList).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentConsentManager)).Error(ex.ToString(), "SetContentConsentAnswerListAsync");
            }
            return result;
        }

        /// <summary>
        /// Same fallback as the async form: on a hook exception the caller gets Status Unknown and
        /// an empty Checksum, and the error is logged under this method's name.
        /// </summary>
        public CheckContentConsentFormResult CheckContentConsentForm()
        {
            var result = new CheckContentConsentFormResult();
            try
            {
                result = OnCheckContentConsentForm();
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentConsentManager)).Error(ex.ToString(), "CheckContentConsentForm");
            }
            return result;
        }

        public GetContentConsentAnswerListResult GetContentConsentAnswerList(string appId, string appKey, List<string> permissionIdList)
        {
            // Each twin repeats these ordered checks rather than sharing them, so a change to one
            // must be mirrored in GetContentConsentAnswerListAsync.
            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(appKey))
            {
                return new GetContentConsentAnswerListResult
                {
                    Status = GetContentConsentAnswerListStatus.InvalidAppIdOrKey
                };
            }

            if (null == permissionIdList)
            {
                return new GetContentConsentAnswerListResult
                {
                    Status = GetContentConsentAnswerListStatus.InvalidPermissionId
                };
            }

            if (!permissionIdList.Any())
            {
                return new GetContentConsentAnswerListResult
                {
                    Status = GetContentConsentAnswerListStatus.InvalidPermissionId
                };
            }

            var result = new GetContentConsentAnswerListResult();
            try
            {
                result = OnGetContentConsentAnswerList(appId, appKey, permissionIdList);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentConsentManager)).Error(ex.ToString(), "GetContentConsentAnswerList");
            }
            return result;
        }

        public GetContentConsentFormResult GetContentConsentForm(ServiceManagerFactory.SyncType syncType)
        {
            var result = new GetContentConsentFormResult();
            try
            {
                result = OnGetContentConsentForm(syncType);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentConsentManager)).Error(ex.ToString(), "GetContentConsentForm");
            }
            return result;
        }

        /// <summary>
        /// Validation mirrors GetContentTitleAsync: a blank ID or key stops here with
        /// InvalidAppIdOrKey.
        /// </summary>
        public GetContentTitleResult GetContentTitle(ServiceManagerFactory.SyncType syncType, string appId, string appKey)
        {
            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(appKey))
            {
                return new GetContentTitleResult
                {
                    Status = GetContentTitleStatus.InvalidAppIdOrKey
                };
            }

            var result = new GetContentTitleResult();
            try
            {
                result = OnGetContentTitle(syncType, appId, appKey);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentConsentManager)).Error(ex.ToString(), "GetContentTitle");
            }
            return result;
        }

        /// <summary>
        /// A null account leaves the binding as it is and returns this instance; otherwise the
        /// manager the hook returns, which may be a different object, becomes the result.
        /// </summary>
        public ServiceManagerFactory.IIdentifiable SetAccount(Account account)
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
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentConsentManager)).Error(ex.ToString(), "SetAccount");
            }
            return result;
        }

        public ServiceManagerFactory.IIdentifiable SetAccount(string accountId, string accountToken)
        {
            // Both the ID and the token must be non-blank before the hook is called.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            // Stays as this if the hook throws, so a failed rebinding returns the unchanged
            // current instance.
            var result = this;
            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentConsentManager)).Error(ex.ToString(), "SetAccount");
            }
            return result;
        }

        public SetContentConsentAnswerListResult SetContentConsentAnswerList(string appId, string appKey, List<Answer> answerList)
        {
            // check parameters
            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(appKey))
            {
                return new SetContentConsentAnswerListResult
                {
                    Status = SetContentConsentAnswerListStatus.InvalidAppIdOrKey
                };
            }

            if (null == answerList)
            {
                return new SetContentConsentAnswerListResult
                {
                    Status = SetContentConsentAnswerListStatus.InvalidPermissionId
                };
            }

            // Same order as the async write: ID and key first, then the null list, then an empty
            // list or blank Id, then Unanswered; the first failing test decides the status.
            if (!answerList.Any() || answerList.Any(a => string.IsNullOrWhiteSpace(a.Id)))
            {
                return new SetContentConsentAnswerListResult
                {
                    Status = SetContentConsentAnswerListStatus.InvalidPermissionId
                };
            }

            if (answerList.Any(a => a.Status == AnswerStatus.Unanswered))
            {
                return new SetContentConsentAnswerListResult
                {
                    Status = SetContentConsentAnswerListStatus.InvalidAnswer
                };
            }

            // On a hook exception the logged error is the only trace, and the returned status is
            // Unknown.
            var result = new SetContentConsentAnswerListResult();
            try
            {
                result = OnSetContentConsentAnswerList(appId, appKey, answerList);
            }
            catch (Exception ex)
            {
                Logger.GetInstance(typeof(ContentConsentManager)).Error(ex.ToString(), "SetContentConsentAnswerList");
            }
            return result;
        }
    }
}
