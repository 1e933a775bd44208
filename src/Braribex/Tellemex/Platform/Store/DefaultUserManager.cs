using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Preference;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Preference;
using Braribex.Tellemex.Platform.Util;
using Account = Braribex.Tellemex.Platform.Identity.Account;

// ReSharper disable LocalizableElement
// ReSharper disable UnusedVariable

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Implements UserManager on top of HTTP calls to the friend service. Its only instance state
    /// is _accountProxy; every helper is static and receives that proxy as an argument. The
    /// blocking and async members mirror each other step for step, so a change to one path normally
    /// needs the same change in its twin.
    /// </summary>
    internal class DefaultUserManager : UserManager
    {
        // Global Constant(s)

        private const string SearchUserListUriPathTemplate = "/api/friend/v1/users?keyword={0}&pageSize={1}";
        /// <summary>
        /// Friend list path. Only the page size is filled in here; DoGetGetFriendListServiceUriWith
        /// appends the appId and anchor parameters with "&amp;", which depends on this template
        /// already holding a "?".
        /// </summary>
        private const string GetFriendListUriPathTemplate = "/api/friend/v1/friends?pageSize={0}";
        /// <summary>
        /// {0} is the target public id, placed into the path without changes. A POST to this path
        /// creates a friend request.
        /// </summary>
        private const string CreateFriendRequestUriPathTemplate = "/api/friend/v1/friend-request/send/{0}";
        /// <summary>
        /// {0} is the public id of the friend to remove. Sent with the DELETE verb.
        /// </summary>
        private const string DeleteFriendUriPathTemplate = "/api/friend/v1/friend/{0}";
        /// <summary>
        /// {0} is the public id whose pending request is accepted. Sent as a PUT with an empty JSON
        /// object as body.
        /// </summary>
        private const string AcceptFriendRequestUriPathTemplate = "/api/friend/v1/friend-request/accept/{0}";
        /// <summary>
        /// {0} is the public id whose request is rejected. Sent with the DELETE verb to the reject
        /// path, not to the friend path.
        /// </summary>
        private const string RejectFriendRequestUriPathTemplate = "/api/friend/v1/friend-request/reject/{0}";
        /// <summary>
        /// Reading the social event list uses this path with a query string built in
        /// DoGetGetSocialEventListServiceUriWith.
        /// </summary>
        private const string GetSocialEventListUriPathTemplate = "/api/friend/v1/requests";
        /// <summary>
        /// Same path as the list read. The status update differs only by using PUT with a JSON body
        /// and no query.
        /// </summary>
        private const string SetSocialEventStatusUriPathTemplate = "/api/friend/v1/requests";
        /// <summary>
        /// Profile path. A non-blank publicId is added as one more segment, so "/profile" alone is
        /// requested when the id is blank.
        /// </summary>
        private const string GetUserProfileUriPathTemplate = "/api/friend/v1/profile";
        /// <summary>
        /// Count path. The query is added only when a status or type filter is present.
        /// </summary>
        private const string PullSocialEventCountUriPathTemplate = "/api/friend/v1/count/request";

        /// <summary>
        /// Keys read from the search response: the paging anchor, the users array and the fields of
        /// each user entry.
        /// </summary>
        private const string ResponseJsonKeySearchUserListAnchor = "anchor";
        private const string ResponseJsonKeySearchUserListUsers = "users";
        private const string ResponseJsonKeySearchUserListPublicId = "publicId";
        private const string ResponseJsonKeySearchUserListUserName = "username";
        private const string ResponseJsonKeySearchUserListAvatar = "avatar";
        private const string ResponseJsonKeySearchUserListFriendCount = "friendCount";
        private const string ResponseJsonKeySearchUserListIsFriend = "isFriend";

        /// <summary>
        /// Keys read from a friend list page. They match the search keys except that the array is
        /// named "friends" and there is no isFriend flag, because every entry here is marked as a
        /// friend.
        /// </summary>
        private const string ResponseJsonKeyGetFriendListAnchor = "anchor";
        private const string ResponseJsonKeyGetFriendListFriends = "friends";
        private const string ResponseJsonKeyGetFriendListPublicId = "publicId";
        private const string ResponseJsonKeyGetFriendListUserName = "username";
        private const string ResponseJsonKeyGetFriendListAvatar = "avatar";
        private const string ResponseJsonKeyGetFriendListFriendCount = "friendCount";

        /// <summary>
        /// Keys read from a social event page. "data" holds a nested object that the parser reads
        /// only for the JoinGameRequest type.
        /// </summary>
        private const string ResponseJsonKeyGetSocialEventListAnchor = "anchor";
        private const string ResponseJsonKeyGetSocialEventListRequests = "requests";
        private const string ResponseJsonKeyGetSocialEventListId = "id";
        private const string ResponseJsonKeyGetSocialEventListType = "type";
        private const string ResponseJsonKeyGetSocialEventListPublicId = "publicId";
        private const string ResponseJsonKeyGetSocialEventListUserName = "username";
        private const string ResponseJsonKeyGetSocialEventListAvatar = "avatar";
        /// <summary>
        /// Nested object of a JoinGameRequest event. Its app id, app title, room name and the two
        /// times below are turned into the event URI.
        /// </summary>
        private const string ResponseJsonKeyGetSocialEventListData = "data";
        private const string ResponseJsonKeyGetSocialEventListDataAppId = "appId";
        private const string ResponseJsonKeyGetSocialEventListDataAppTitle = "appTitle";
        private const string ResponseJsonKeyGetSocialEventListDataRoomName = "roomName";
        /// <summary>
        /// The schedule time is read as a long and copied into the event URI as it is; its unit is
        /// whatever the service sends.
        /// </summary>
        private const string ResponseJsonKeyGetSocialEventListDataStartTime = "scheduleTime";
        /// <summary>
        /// The expiry time is read as a long. An event whose value is zero is skipped by the
        /// parser.
        /// </summary>
        private const string ResponseJsonKeyGetSocialEventListDataEndTime = "expiredTime";
        /// <summary>
        /// Besides being read from responses, this key also names the status field in the request
        /// body sent by SetSocialEventStatusFromUri.
        /// </summary>
        private const string ResponseJsonKeyGetSocialEventListStatus = "status";

        private const string ResponseJsonKeyGetUserProfilePublicId = "publicId";
        private const string ResponseJsonKeyGetUserProfileUserName = "username";
        private const string ResponseJsonKeyGetUserProfileAvatar = "avatar";
        private const string ResponseJsonKeyGetUserProfileFriendCount = "friendCount";

        /// <summary>
        /// Single integer field of the count response.
        /// </summary>
        private const string ResponseJsonKeyPullSocialEventCountCount = "count";

        /// <summary>
        /// Short keys used inside the cached friend list JSON. They are separate from the response
        /// keys, so the cache format does not follow server renames. Changing any of them makes
        /// previously written entries fail the field checks on read, and those entries are then
        /// dropped.
        /// </summary>
        private const string LocalJsonKeyGetFriendListAvatar = "av";
        private const string LocalJsonKeyGetFriendListRequests = "rq";
        private const string LocalJsonKeyGetFriendListPublicId = "pid";
        private const string LocalJsonKeyGetFriendListFirstName = "fn";
        private const string LocalJsonKeyGetFriendListUserName = "un";
        private const string LocalJsonKeyGetFriendListFriendCount = "fc";

        /// <summary>
        /// Short keys for the cached social event list. Type and status are stored as their enum
        /// descriptions and converted back on read; the event URI is stored as an absolute string,
        /// or as an empty string when there is none.
        /// </summary>
        private const string LocalJsonKeyGetSocialEventListRequests = "rq";
        private const string LocalJsonKeyGetSocialEventListPublicId = "pid";
        private const string LocalJsonKeyGetSocialEventListUserName = "un";
        private const string LocalJsonKeyGetSocialEventListId = "id";
        private const string LocalJsonKeyGetSocialEventListStatus = "st";
        private const string LocalJsonKeyGetSocialEventListType = "tp";
        private const string LocalJsonKeyGetSocialEventListAvatar = "av";
        private const string LocalJsonKeyGetSocialEventListEventUri = "eu";

        /// <summary>
        /// Short keys for the cached single profile, written by DoSetUserProfileToPreferences and
        /// read by DoGetUserProfileFromPreferences.
        /// </summary>
        private const string LocalJsonKeyGetUserProfilePublicId = "pid";
        private const string LocalJsonKeyGetUserProfileFirstName = "fn";
        private const string LocalJsonKeyGetUserProfileUserName = "un";
        private const string LocalJsonKeyGetUserProfileAvatar = "av";
        private const string LocalJsonKeyGetUserProfileFriendCount = "fc";

        /// <summary>
        /// Appended to the hashed cache key, so one cache entry takes two preference entries:
        /// "&lt;hash&gt;_data" holds the encoded JSON and "&lt;hash&gt;_ckm" holds its checksum.
        /// </summary>
        private const string KeySuffixChecksum = "_ckm";
        private const string KeySuffixData = "_data";

        /// <summary>
        /// Names of the three preference stores loaded through PreferenceFactoryImpl, one for each
        /// cached kind of data.
        /// </summary>
        private const string GetFriendListLabel = "friend_list";
        private const string GetSocialEventListLabel = "social_event_list";
        private const string GetUserProfileLabel = "user_profile";

        // Constructor(s)

        public DefaultUserManager()
        {
            // The proxy has no account until OnSetAccount is called; every request, token check
            // and cache key goes through it.
            _accountProxy = new AccountProxy();
        }

        /// <summary>
        /// Sends the PUT that accepts a friend request and maps the reply to an
        /// AcceptFriendRequestStatus. A failed token check triggers a refresh and a pause and then
        /// uses up one attempt. A reply that matches none of the handled statuses gets a pause and
        /// another attempt, and Unknown is returned once all attempts are used.
        /// </summary>
        private static async Task<AcceptFriendRequestResult> AcceptFriendRequestFromUriAsync(AccountProxy accountProxy,
            Uri uri)
        {
            // Both values come from config but are clamped to a range derived from the built-in
            // defaults; see GetConnectionRetryCount and GetConnectionRetryIntervalInSec.
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            // The loop counts down from maxRetryCount to 0 inclusive, so there are maxRetryCount +
            // 1 attempts. For example, a count of 2 gives three tries, and a count of 0 still
            // makes one try.
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                // The token is checked before every attempt. When the check fails,
                // RequestTokenRefresh is called and the loop waits, hoping the next pass sees a
                // valid token.
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    // SpinUntil with a condition that never becomes true waits for the whole
                    // timeout, so this blocks the calling thread for retryIntervalInSec seconds
                    // even inside the async method. An interval of 0 returns at once.
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                // A null request means the proxy could not build one for this URI. The method
                // stops without retrying, because retrying would produce the same null.
                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.InvalidUri
                    };
                }

                // Accepting is a PUT whose body is the empty JSON object "{}", with a JSON content
                // type.
                var response = await serviceRequest
                    .SetVerb("PUT")
                    .SetContentType("application/json")
                    .SetBody("{}")
                    .ProcessAsync().ConfigureAwait(false);
                // Checked before the Ok branch, so a 204 reply maps to RequestNotExist whatever
                // Status the wrapper gives it.
                if (response.HttpStatus == System.Net.HttpStatusCode.NoContent)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.RequestNotExist
                    };
                }

                // Any other reply the wrapper marks as Ok counts as success.
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.Ok
                    };
                }

                // A 403 maps to UserNotEnroll whatever the body says; the create path, by
                // contrast, also looks at codes in the body.
                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.UserNotEnroll
                    };
                }

                // A 409 is told apart by a code found anywhere in the body text. A 409 whose body
                // holds none of these three codes is not handled here and falls through to the
                // generic checks below, which may lead to another attempt.
                if (response.HttpStatus == System.Net.HttpStatusCode.Conflict)
                {
                    if (response.Content.Contains("40902"))
                    {
                        return new AcceptFriendRequestResult
                        {
                            Status = AcceptFriendRequestStatus.UserFriendReachMax
                        };
                    }

                    if (response.Content.Contains("40903"))
                    {
                        return new AcceptFriendRequestResult
                        {
                            Status = AcceptFriendRequestStatus.PublicIdFriendReachMax
                        };
                    }

                    if (response.Content.Contains("40907"))
                    {
                        return new AcceptFriendRequestResult
                        {
                            Status = AcceptFriendRequestStatus.FriendAlready
                        };
                    }
                }

                // The three wrapper failure statuses end the method at once with their own status,
                // without another attempt.
                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.ServerNotAvailable
                    };
                }

                // Only replies that matched none of the branches above reach this pause and loop
                // again.
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            // Reached only when every attempt either failed the token check or got an unhandled
            // reply.
            return new AcceptFriendRequestResult
            {
                Status = AcceptFriendRequestStatus.Unknown
            };
        }

        /// <summary>
        /// Sends the POST that creates a friend request and maps the reply to a
        /// CreateFriendRequestStatus. Unlike accept, success is recognized by the HTTP status 201,
        /// and 403 and 409 are both split by codes in the body.
        /// </summary>
        private static async Task<CreateFriendRequestResult> CreateFriendRequestFromUriAsync(
            AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new CreateFriendRequestResult
                    {
                        Status = CreateFriendRequestStatus.InvalidUri
                    };
                }

                var response = await serviceRequest
                    .SetVerb("POST")
                    .SetContentType("application/json")
                    .SetBody("{}")
                    .ProcessAsync().ConfigureAwait(false);
                // Success is recognized by the HTTP status 201 alone, not by the wrapper's Ok
                // status. Another 2xx reply other than 204 goes through the checks below and, if
                // none match, is retried.
                if (response.HttpStatus == System.Net.HttpStatusCode.Created)
                {
                    return new CreateFriendRequestResult
                    {
                        Status = CreateFriendRequestStatus.Ok
                    };
                }

                // A 204 reply means no user has the target public id.
                if (response.HttpStatus == System.Net.HttpStatusCode.NoContent)
                {
                    return new CreateFriendRequestResult
                    {
                        Status = CreateFriendRequestStatus.PublicIdNotFound
                    };
                }

                // A 403 is split by a code in the body into UserNotEnroll or PublicIdSetPrivate. A
                // 403 with neither code falls through to the generic checks.
                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    if (response.Content.Contains("40301"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.UserNotEnroll
                        };
                    }

                    if (response.Content.Contains("40302"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.PublicIdSetPrivate
                        };
                    }
                }

                // Each 409 code maps to its own status; the order matters only if a body contains
                // more than one of the codes, in which case the first match wins.
                if (response.HttpStatus == System.Net.HttpStatusCode.Conflict)
                {
                    if (response.Content.Contains("40901"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.SendRequestToSelf
                        };
                    }

                    if (response.Content.Contains("40902"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.UserFriendReachMax
                        };
                    }

                    if (response.Content.Contains("40903"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.PublicIdFriendReachMax
                        };
                    }

                    if (response.Content.Contains("40905"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.UserRequestAlready
                        };
                    }

                    if (response.Content.Contains("40906"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.OtherSideRequestAlready
                        };
                    }

                    if (response.Content.Contains("40907"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.FriendAlready
                        };
                    }
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CreateFriendRequestResult
                    {
                        Status = CreateFriendRequestStatus.NetworkError
                    };
                }

                // A body containing "40904" maps to ServerError whatever the HTTP status is; this
                // check runs only after all the 403 and 409 branches above.
                if (response.Status == ServiceResponse.ResponseStatus.ServerError || response.Content.Contains("40904"))
                {
                    return new CreateFriendRequestResult
                    {
                        Status = CreateFriendRequestStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new CreateFriendRequestResult
                    {
                        Status = CreateFriendRequestStatus.ServerNotAvailable
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return new CreateFriendRequestResult
            {
                Status = CreateFriendRequestStatus.Unknown
            };
        }

        /// <summary>
        /// Sends a DELETE to the friend path with no body and maps the reply to a
        /// DeleteFriendStatus, using the same token-check and retry scheme as the other workers.
        /// </summary>
        private static async Task<DeleteFriendResult> DeleteFriendFromUriAsync(AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.InvalidUri
                    };
                }

                var response = await serviceRequest
                    .SetVerb("DELETE")
                    .SetContentType("application/json")
                    .ProcessAsync().ConfigureAwait(false);
                // Checked before the Ok branch, so a 204 reply maps to NotFriend.
                if (response.HttpStatus == System.Net.HttpStatusCode.NoContent)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.NotFriend
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.Ok
                    };
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.ServerNotAvailable
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return new DeleteFriendResult
            {
                Status = DeleteFriendStatus.Unknown
            };
        }

        /// <summary>
        /// The Get...ServiceUriWithAsync helpers below share one shape: they await the country
        /// settings for the proxy's account, then pass them to the matching synchronous Do...
        /// builder, which does the actual string work.
        /// </summary>
        private static async Task<Uri> GetSetSocialEventStatusServiceUriWithAsync(AccountProxy accountProxy)
        {
            return DoGetSetSocialEventStatusServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Returns the accept URI for targetPublicId, based on the country settings loaded
        /// asynchronously for the proxy's account.
        /// </summary>
        private static async Task<Uri> GetAcceptFriendRequestServiceUriWithAsync(AccountProxy accountProxy,
            string targetPublicId)
        {
            return DoGetAcceptFriendRequestServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), targetPublicId);
        }

        private static async Task<Uri> GetCreateFriendRequestServiceUriWithAsync(AccountProxy accountProxy,
            string targetPublicId)
        {
            return DoGetCreateFriendRequestServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), targetPublicId);
        }

        private static async Task<Uri> GetDeleteFriendServiceUriWithAsync(AccountProxy accountProxy,
            string targetPublicId)
        {
            return DoGetDeleteFriendServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), targetPublicId);
        }

        /// <summary>
        /// Loads the friend list preference store asynchronously and decodes the cached entry for
        /// this account and URI; see DoGetFriendListFromPreferences for the checksum and parsing
        /// rules.
        /// </summary>
        private static async Task<GetFriendListResult> GetFriendListFromPreferencesAsync(AccountProxy accountProxy,
            Uri uri)
        {
            return DoGetFriendListFromPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                .LoadPreferencesAsync(GetFriendListLabel).ConfigureAwait(false), accountProxy, uri);
        }

        /// <summary>
        /// Fetches one friend list page with a GET. It leaves the retry loop with the body of the
        /// first Ok reply that is not blank; a hard failure returns a status at once, and anything
        /// else is retried. The body that is finally chosen is handed to
        /// ParseGetFriendListResultFrom.
        /// </summary>
        private static async Task<GetFriendListResult> GetFriendListFromUriAsync(AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            // content holds a successful body; errorContent keeps the body of the last reply that
            // reached the retry pause.
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetFriendListResult
                    {
                        Status = GetFriendListStatus.InvalidUri
                    };
                }

                var response = await serviceRequest
                    .SetAccept("application/json")
                    .ProcessAsync().ConfigureAwait(false);
                // An Ok reply with a blank body does not break out of the loop. It goes on through
                // the checks below and, if none match, is retried like any other unhandled reply.
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new GetFriendListResult
                    {
                        Status = GetFriendListStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetFriendListResult
                    {
                        Status = GetFriendListStatus.NetworkError
                    };
                }

                // A body containing "42401" maps to ServerError even when the wrapper status is
                // something else, including an Ok reply with a non-blank body that has already
                // broken out above; only replies that stayed in the loop reach this check.
                if (response.Status == ServiceResponse.ResponseStatus.ServerError ||
                    response.Content.Contains("42401"))
                {
                    return new GetFriendListResult
                    {
                        Status = GetFriendListStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetFriendListResult
                    {
                        Status = GetFriendListStatus.ServerNotAvailable
                    };
                }

                // Saved so that, if no attempt succeeds, the parser still gets the last body and
                // can log it. A body that does not parse becomes InvalidResponse rather than
                // Unknown.
                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            // When every attempt is used up, the last unhandled body takes the place of the empty
            // content. If that is blank as well, the parser receives an empty string and reports
            // InvalidResponse.
            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }

            return ParseGetFriendListResultFrom(content);
        }

        /// <summary>
        /// anchor -1 builds the URI without an anchor parameter; OnGetFriendListAsync relies on
        /// that to get the stable URI that the cache key is made from.
        /// </summary>
        private static async Task<Uri> GetGetFriendListServiceUriWithAsync(AccountProxy accountProxy, int anchor,
            string appId)
        {
            return DoGetGetFriendListServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), anchor, appId);
        }

        /// <summary>
        /// Async wrapper over DoGetGetSocialEventListServiceUriWith. Each filter argument is passed
        /// through unchanged.
        /// </summary>
        private static async Task<Uri> GetGetSocialEventListServiceUriWithAsync(AccountProxy accountProxy,
            List<SocialEventStatus> statusList, SocialEventType type, SocialEventExpiration expiration, string appId,
            int anchor)
        {
            return DoGetGetSocialEventListServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), statusList, type,
                expiration, appId, anchor);
        }

        /// <summary>
        /// A blank publicId gives the base profile path with no id segment.
        /// </summary>
        private static async Task<Uri> GetGetUserProfileServiceUriWithAsync(AccountProxy accountProxy, string publicId)
        {
            return DoGetGetUserProfileServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), publicId);
        }

        /// <summary>
        /// Builds the count URI from the status and type filters after loading the country
        /// settings.
        /// </summary>
        private static async Task<Uri> GetPullSocialEventCountServiceUriWithAsync(AccountProxy accountProxy,
            List<SocialEventStatus> statusList, SocialEventType type)
        {
            return DoGetPullSocialEventCountServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), statusList, type);
        }

        private static async Task<Uri> GetRejectFriendRequestServiceUriWithAsync(AccountProxy accountProxy,
            string targetPublicId)
        {
            return DoGetRejectFriendRequestServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), targetPublicId);
        }

        /// <summary>
        /// The keyword is passed on unchanged and is placed into the query as it is.
        /// </summary>
        private static async Task<Uri> GetSearchUserListServiceUriWithAsync(AccountProxy accountProxy, string keyword,
            int anchor)
        {
            return DoGetSearchUserListServiceUriWith(await CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettingsAsync().ConfigureAwait(false), keyword, anchor);
        }

        /// <summary>
        /// Loads the social event preference store asynchronously and decodes the cached list for
        /// this account and URI.
        /// </summary>
        private static async Task<GetSocialEventListResult> GetSocialEventListFromPreferencesAsync(
            AccountProxy accountProxy, Uri uri)
        {
            return DoGetSocialEventListFromPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                .LoadPreferencesAsync(GetSocialEventListLabel).ConfigureAwait(false), accountProxy, uri);
        }

        /// <summary>
        /// Fetches one social event page. It behaves like GetFriendListFromUriAsync, except that
        /// there is no body-code check for ServerError; only the wrapper status decides that.
        /// </summary>
        private static async Task<GetSocialEventListResult> GetSocialEventListFromUriAsync(AccountProxy accountProxy,
            Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetSocialEventListResult
                    {
                        Status = GetSocialEventListStatus.InvalidUri
                    };
                }

                var response = await serviceRequest
                    .SetAccept("application/json")
                    .ProcessAsync().ConfigureAwait(false);
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new GetSocialEventListResult
                    {
                        Status = GetSocialEventListStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetSocialEventListResult
                    {
                        Status = GetSocialEventListStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetSocialEventListResult
                    {
                        Status = GetSocialEventListStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetSocialEventListResult
                    {
                        Status = GetSocialEventListStatus.ServerNotAvailable
                    };
                }

                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }

            return ParseGetSocialEventListResultFrom(content);
        }

        /// <summary>
        /// Loads the profile preference store asynchronously and decodes the cached profile for
        /// this account and URI.
        /// </summary>
        private static async Task<GetUserProfileResult> GetUserProfileFromPreferencesAsync(AccountProxy accountProxy,
            Uri uri)
        {
            return DoGetUserProfileFromPreferences(await PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                .LoadPreferencesAsync(GetUserProfileLabel).ConfigureAwait(false), accountProxy, uri);
        }

        /// <summary>
        /// Fetches a single profile with a GET. A 204 reply means the public id is unknown;
        /// otherwise the loop behaves like the list fetchers and ends by parsing the chosen body.
        /// </summary>
        private static async Task<GetUserProfileResult> GetUserProfileFromUriAsync(AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetUserProfileResult
                    {
                        Status = GetUserProfileStatus.InvalidUri
                    };
                }

                var response = await serviceRequest
                    .SetAccept("application/json")
                    .ProcessAsync().ConfigureAwait(false);
                // Checked before Ok, so a 204 reply is never passed to the parser.
                if (response.HttpStatus == System.Net.HttpStatusCode.NoContent)
                {
                    return new GetUserProfileResult
                    {
                        Status = GetUserProfileStatus.PublicIdNotFound
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new GetUserProfileResult
                    {
                        Status = GetUserProfileStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetUserProfileResult
                    {
                        Status = GetUserProfileStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetUserProfileResult
                    {
                        Status = GetUserProfileStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetUserProfileResult
                    {
                        Status = GetUserProfileStatus.ServerNotAvailable
                    };
                }

                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }

            return ParseGetUserProfileResultFrom(content);
        }

        /// <summary>
        /// Async accept: builds the URI, then delegates to AcceptFriendRequestFromUriAsync. A null
        /// URI is logged and reported as InvalidUri without any network call.
        /// </summary>
        protected override async Task<AcceptFriendRequestResult> OnAcceptFriendRequestAsync(string targetPublicId)
        {
            var serviceUri = await GetAcceptFriendRequestServiceUriWithAsync(_accountProxy, targetPublicId)
                .ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid accept friend request service URI", "OnAcceptFriendRequestAsync");
                return new AcceptFriendRequestResult
                {
                    Status = AcceptFriendRequestStatus.InvalidUri
                };
            }

            return await AcceptFriendRequestFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
        }

        /// <summary>
        /// Async create: builds the URI for targetPublicId and hands it to
        /// CreateFriendRequestFromUriAsync, which decides the final status.
        /// </summary>
        protected override async Task<CreateFriendRequestResult> OnCreateFriendRequestAsync(string targetPublicId)
        {
            var serviceUri = await GetCreateFriendRequestServiceUriWithAsync(_accountProxy, targetPublicId)
                .ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid create friend request service URI", "OnCreateFriendRequestAsync");
                return new CreateFriendRequestResult
                {
                    Status = CreateFriendRequestStatus.InvalidUri
                };
            }

            return await CreateFriendRequestFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
        }

        /// <summary>
        /// Async delete: builds the friend URI for targetPublicId and hands it to
        /// DeleteFriendFromUriAsync.
        /// </summary>
        protected override async Task<DeleteFriendResult> OnDeleteFriendAsync(string targetPublicId)
        {
            var serviceUri = await GetDeleteFriendServiceUriWithAsync(_accountProxy, targetPublicId)
                .ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid delete friend service URI", "OnDeleteFriendAsync");
                return new DeleteFriendResult
                {
                    Status = DeleteFriendStatus.InvalidUri
                };
            }

            return await DeleteFriendFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the cached friend list for SyncType.Cache. For any other sync type it fetches
        /// every page from the service, merges the valid entries, writes the merged list back to
        /// the cache and returns it. The cache key is always made from the anchor-free URI, so the
        /// stored list covers all pages.
        /// </summary>
        protected override async Task<GetFriendListResult> OnGetFriendListAsync(
            ServiceManagerFactory.SyncType syncType, string appId)
        {
            // anchor -1 leaves out the anchor parameter, so this URI depends only on the base
            // address, page size and appId and is the same for every run. That makes it usable as
            // the cache key.
            var serviceUriForCache =
                await GetGetFriendListServiceUriWithAsync(_accountProxy, -1, appId).ConfigureAwait(false);
            if (serviceUriForCache == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid get friend list service URI", "OnGetFriendListAsync");
                return new GetFriendListResult
                {
                    Status = GetFriendListStatus.InvalidUri
                };
            }

            // The cache is read before the sync type is checked, so a non-Cache call also loads
            // and decodes it and then replaces the result below.
            var result = await GetFriendListFromPreferencesAsync(_accountProxy, serviceUriForCache)
                .ConfigureAwait(false);
            if (syncType == ServiceManagerFactory.SyncType.Cache)
            {
                return result;
            }

            // A fresh result is used for the network walk. The first request uses the Anchor value
            // that a new result starts with, and each later request uses the anchor the previous
            // page returned.
            result = new GetFriendListResult
            {
                Status = GetFriendListStatus.Ok
            };
            // Each pass builds a new URI for the current anchor, fetches one page and appends its
            // entries. For example, anchors returned as 20, then 40, then -1 give three requests,
            // and the loop ends after the third.
            do
            {
                var serviceUri = await GetGetFriendListServiceUriWithAsync(_accountProxy, result.Anchor, appId)
                    .ConfigureAwait(false);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultUserManager))
                        .Error($"Invalid get friend list service URI", "OnGetFriendListAsync");
                    return new GetFriendListResult
                    {
                        Status = GetFriendListStatus.InvalidUri
                    };
                }

                var response = await GetFriendListFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
                // Any failed page ends the whole call with that page's status. Entries gathered
                // from earlier pages are discarded and the cache is not touched.
                if (response.Status != GetFriendListStatus.Ok)
                {
                    return response;
                }

                result.Anchor = response.Anchor;
                // Entries are copied rather than reused, and IsFriend is forced to true for each
                // one kept.
                foreach (var userInfo in response.FriendList)
                {
                    // Entries lacking a public id, name or avatar are dropped here as well as in
                    // the parser, so the merged list holds only complete users.
                    if (string.IsNullOrWhiteSpace(userInfo.PublicId) || string.IsNullOrWhiteSpace(userInfo.UserName) ||
                        string.IsNullOrWhiteSpace(userInfo.Avatar))
                    {
                        continue;
                    }

                    result.FriendList.Add(new UserInfo
                    {
                        PublicId = userInfo.PublicId,
                        UserName = userInfo.UserName,
                        Avatar = userInfo.Avatar,
                        FriendCount = userInfo.FriendCount,
                        IsFriend = true
                    });
                }
            } while (result.Anchor != -1);

            result.Status = GetFriendListStatus.Ok;
            // A failed cache write is only logged. The freshly fetched list is still returned as
            // Ok.
            if (!await SetFriendListToPreferencesAsync(_accountProxy, result.FriendList, serviceUriForCache)
                .ConfigureAwait(false))
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not save friend list", "OnGetFriendListAsync");
            }

            return result;
        }

        /// <summary>
        /// Works like OnGetFriendListAsync for social events. The filters and appId take part in
        /// the URI and so in the cache key, which means each filter combination has its own cached
        /// list.
        /// </summary>
        protected override async Task<GetSocialEventListResult> OnGetSocialEventListAsync(
            ServiceManagerFactory.SyncType syncType, List<SocialEventStatus> statusList, SocialEventType type,
            SocialEventExpiration expiration, string appId)
        {
            // anchor -1 again gives the anchor-free URI that identifies this filter set in the
            // cache.
            var serviceUriForCache = await GetGetSocialEventListServiceUriWithAsync(_accountProxy, statusList, type,
                expiration, appId, -1).ConfigureAwait(false);
            if (serviceUriForCache == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid get social event list service URI", "OnGetSocialEventListAsync");
                return new GetSocialEventListResult
                {
                    Status = GetSocialEventListStatus.InvalidUri
                };
            }

            var result = await GetSocialEventListFromPreferencesAsync(_accountProxy, serviceUriForCache)
                .ConfigureAwait(false);
            if (syncType == ServiceManagerFactory.SyncType.Cache)
            {
                return result;
            }

            // Starts an empty Ok result for the paged walk; the cached result read above is
            // discarded.
            result = new GetSocialEventListResult
            {
                Status = GetSocialEventListStatus.Ok
            };

            // Pages are requested with the same filters and an advancing anchor until a page
            // reports -1.
            do
            {
                var serviceUri = await GetGetSocialEventListServiceUriWithAsync(_accountProxy, statusList, type,
                    expiration, appId, result.Anchor).ConfigureAwait(false);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultUserManager))
                        .Error($"Invalid get social event list service URI", "OnGetSocialEventListAsync");
                    return new GetSocialEventListResult
                    {
                        Status = GetSocialEventListStatus.InvalidUri
                    };
                }

                var response = await GetSocialEventListFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
                // A failed page returns that page's result at once; earlier pages are discarded
                // and the cache keeps its previous contents.
                if (response.Status != GetSocialEventListStatus.Ok)
                {
                    return response;
                }

                result.Anchor = response.Anchor;
                foreach (var socialEvent in response.EventList)
                {
                    // Events lacking an id or any sender field are skipped. Type, Status and
                    // EventUri are copied as the parser produced them.
                    if (string.IsNullOrWhiteSpace(socialEvent.Id) ||
                        string.IsNullOrWhiteSpace(socialEvent.Sender.PublicId) ||
                        string.IsNullOrWhiteSpace(socialEvent.Sender.UserName) ||
                        string.IsNullOrWhiteSpace(socialEvent.Sender.Avatar))
                    {
                        continue;
                    }

                    result.EventList.Add(new SocialEvent
                    {
                        Id = socialEvent.Id,
                        Sender = new UserInfo
                        {
                            PublicId = socialEvent.Sender.PublicId,
                            UserName = socialEvent.Sender.UserName,
                            Avatar = socialEvent.Sender.Avatar
                        },
                        Type = socialEvent.Type,
                        Status = socialEvent.Status,
                        EventUri = socialEvent.EventUri
                    });
                }
            } while (result.Anchor != -1);

            result.Status = GetSocialEventListStatus.Ok;
            // The merged event list is cached under the anchor-free URI; a failed write is only
            // logged.
            if (!await SetSocialEventListToPreferencesAsync(_accountProxy, result.EventList, serviceUriForCache)
                .ConfigureAwait(false))
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not save social event list", "OnGetSocialEventListAsync");
            }

            return result;
        }

        /// <summary>
        /// Profiles are not paged. The same URI serves both as the request target and as the cache
        /// key, so each public id has its own cache entry.
        /// </summary>
        protected override async Task<GetUserProfileResult> OnGetUserProfileAsync(
            ServiceManagerFactory.SyncType syncType, string publicId)
        {
            var serviceUri = await GetGetUserProfileServiceUriWithAsync(_accountProxy, publicId).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid get user profile service URI", "OnGetUserProfileAsync");
                return new GetUserProfileResult
                {
                    Status = GetUserProfileStatus.InvalidUri
                };
            }

            // The cached profile is read before the sync type is checked. For Cache it is returned
            // as it is, including InvalidData when nothing valid is stored.
            var result = await GetUserProfileFromPreferencesAsync(_accountProxy, serviceUri).ConfigureAwait(false);
            if (syncType == ServiceManagerFactory.SyncType.Cache)
            {
                return result;
            }

            // Only an Ok fetch is written to the cache; any other status is returned as it is and
            // leaves the cached copy unchanged.
            result = await GetUserProfileFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
            if (result.Status != GetUserProfileStatus.Ok)
            {
                return result;
            }

            // DoSetUserProfileToPreferences leaves the store unchanged for a profile missing a
            // field, but the commit still runs.
            if (!await SetUserProfileToPreferencesAsync(_accountProxy, result.Profile, serviceUri).ConfigureAwait(false)
            )
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not save user profile", "OnGetUserProfileAsync");
            }

            return result;
        }

        /// <summary>
        /// Async count: builds the filtered count URI and passes it to
        /// PullSocialEventCountFromUriAsync; nothing is cached.
        /// </summary>
        protected override async Task<PullSocialEventCountResult> OnPullSocialEventCountAsync(
            List<SocialEventStatus> statusList, SocialEventType type)
        {
            var serviceUri = await GetPullSocialEventCountServiceUriWithAsync(_accountProxy, statusList, type)
                .ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid pull social event count service URI", "OnPullSocialEventCountAsync");
                return new PullSocialEventCountResult
                {
                    Status = PullSocialEventCountStatus.InvalidUri
                };
            }

            return await PullSocialEventCountFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
        }

        /// <summary>
        /// Async reject: builds the reject URI for targetPublicId and passes it to
        /// RejectFriendRequestFromUriAsync.
        /// </summary>
        protected override async Task<RejectFriendRequestResult> OnRejectFriendRequestAsync(string targetPublicId)
        {
            var serviceUri = await GetRejectFriendRequestServiceUriWithAsync(_accountProxy, targetPublicId)
                .ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid reject friend request service URI", "OnRejectFriendRequestAsync");
                return new RejectFriendRequestResult
                {
                    Status = RejectFriendRequestStatus.InvalidUri
                };
            }

            return await RejectFriendRequestFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
        }

        /// <summary>
        /// Walks every search page for the keyword and collects the complete users; unlike the
        /// friend and event lists, search results are neither read from nor written to the cache.
        /// </summary>
        protected override async Task<SearchUserListResult> OnSearchUserListAsync(string keyword)
        {
            var result = new SearchUserListResult();
            do
            {
                // The first request uses the Anchor value of a new SearchUserListResult; each
                // later request uses the anchor returned by the previous page.
                var serviceUri = await GetSearchUserListServiceUriWithAsync(_accountProxy, keyword, result.Anchor)
                    .ConfigureAwait(false);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultUserManager))
                        .Error($"Invalid search user list service URI", "OnSearchUserListAsync");
                    return new SearchUserListResult
                    {
                        Status = SearchUserListStatus.InvalidUri
                    };
                }

                var response = await SearchUserListFromUriAsync(_accountProxy, serviceUri).ConfigureAwait(false);
                // A failed page returns its own status, and users from earlier pages are lost.
                if (response.Status != SearchUserListStatus.Ok)
                {
                    return response;
                }

                result.Anchor = response.Anchor;
                foreach (var userInfo in response.SearchUserList)
                {
                    if (string.IsNullOrWhiteSpace(userInfo.PublicId) || string.IsNullOrWhiteSpace(userInfo.UserName) ||
                        string.IsNullOrWhiteSpace(userInfo.Avatar))
                    {
                        continue;
                    }

                    // IsFriend is copied from the response here, whereas the friend list forces it
                    // to true.
                    result.SearchUserList.Add(new UserInfo
                    {
                        PublicId = userInfo.PublicId,
                        UserName = userInfo.UserName,
                        Avatar = userInfo.Avatar,
                        FriendCount = userInfo.FriendCount,
                        IsFriend = userInfo.IsFriend
                    });
                }
            } while (result.Anchor != -1);

            result.Status = SearchUserListStatus.Ok;
            return result;
        }

        /// <summary>
        /// Hands the account to the proxy and returns this instance, so calls can be chained.
        /// </summary>
        protected override UserManager OnSetAccount(Account account)
        {
            _accountProxy.SetAccount(account);
            return this;
        }

        /// <summary>
        /// Sets a fallback account id and access token on the proxy instead of an Account object;
        /// the proxy's setters are chained.
        /// </summary>
        protected override UserManager OnSetAccount(string accountId, string accountToken)
        {
            _accountProxy.SetFallbackAccountId(accountId).SetFallbackAccessToken(accountToken);
            return this;
        }

        /// <summary>
        /// Async status update: builds the fixed requests URI and sends eventIdList with the new
        /// status through SetSocialEventStatusFromUriAsync.
        /// </summary>
        protected override async Task<SetSocialEventStatusResult> OnSetSocialEventStatusAsync(
            List<string> eventIdList, SocialEventStatus status)
        {
            var serviceUri = await GetSetSocialEventStatusServiceUriWithAsync(_accountProxy).ConfigureAwait(false);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid set social event read service URI", "OnSetSocialEventStatusAsync");
                return new SetSocialEventStatusResult
                {
                    Status = SetSocialEventStatusStatus.InvalidUri
                };
            }

            return await SetSocialEventStatusFromUriAsync(_accountProxy, serviceUri, eventIdList, status)
                .ConfigureAwait(false);
        }


        /// <summary>
        /// Async count fetch. It uses the same loop as the list fetchers, keeps the last unhandled
        /// body as a fallback and parses the chosen body into a count.
        /// </summary>
        private static async Task<PullSocialEventCountResult> PullSocialEventCountFromUriAsync(
            AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new PullSocialEventCountResult
                    {
                        Status = PullSocialEventCountStatus.InvalidUri
                    };
                }

                var response = await serviceRequest
                    .SetAccept("application/json")
                    .ProcessAsync().ConfigureAwait(false);
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new PullSocialEventCountResult
                    {
                        Status = PullSocialEventCountStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new PullSocialEventCountResult
                    {
                        Status = PullSocialEventCountStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new PullSocialEventCountResult
                    {
                        Status = PullSocialEventCountStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new PullSocialEventCountResult
                    {
                        Status = PullSocialEventCountStatus.ServerNotAvailable
                    };
                }

                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }

            return ParsePullSocialEventCountResultFrom(content);
        }

        /// <summary>
        /// Sends a DELETE to the reject path and maps the reply to a RejectFriendRequestStatus.
        /// </summary>
        private static async Task<RejectFriendRequestResult> RejectFriendRequestFromUriAsync(
            AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.InvalidUri
                    };
                }

                var response = await serviceRequest
                    .SetVerb("DELETE")
                    .SetContentType("application/json")
                    .ProcessAsync().ConfigureAwait(false);
                // A 204 is checked first and maps to RequestNotExist.
                if (response.HttpStatus == System.Net.HttpStatusCode.NoContent)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.RequestNotExist
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.Ok
                    };
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.UserNotEnroll
                    };
                }

                // Every 409 maps to FriendAlready here, whatever code the body holds.
                if (response.HttpStatus == System.Net.HttpStatusCode.Conflict)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.FriendAlready
                    };
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Conflict && response.Content.Contains("40907"))
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.FriendAlready
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.ServerNotAvailable
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return new RejectFriendRequestResult
            {
                Status = RejectFriendRequestStatus.Unknown
            };
        }

        /// <summary>
        /// Async search page fetch. It uses the same loop as the other GET workers and ends by
        /// parsing the chosen body with ParseSearchUserListResultFrom.
        /// </summary>
        private static async Task<SearchUserListResult> SearchUserListFromUriAsync(AccountProxy accountProxy,
            Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new SearchUserListResult
                    {
                        Status = SearchUserListStatus.InvalidUri
                    };
                }

                var response = await serviceRequest
                    .SetAccept("application/json")
                    .ProcessAsync().ConfigureAwait(false);
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new SearchUserListResult
                    {
                        Status = SearchUserListStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new SearchUserListResult
                    {
                        Status = SearchUserListStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new SearchUserListResult
                    {
                        Status = SearchUserListStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new SearchUserListResult
                    {
                        Status = SearchUserListStatus.ServerNotAvailable
                    };
                }

                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }

            return ParseSearchUserListResultFrom(content);
        }

        /// <summary>
        /// Loads the friend list store, writes the encoded list and its checksum through
        /// DoSetFriendListToPreferences, and then commits. It returns false when the helper returns
        /// null or the commit fails.
        /// </summary>
        private static async Task<bool> SetFriendListToPreferencesAsync(AccountProxy accountProxy,
            List<UserInfo> data, Uri uri)
        {
            var preferences = DoSetFriendListToPreferences(
                    await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(GetFriendListLabel)
                        .ConfigureAwait(false), data, accountProxy, uri);
            if (preferences == null)
            {
                return false;
            }

            return await preferences.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Same flow for the social event list store: load, put the entry and its checksum, then
        /// commit.
        /// </summary>
        private static async Task<bool> SetSocialEventListToPreferencesAsync(AccountProxy accountProxy,
            List<SocialEvent> data, Uri uri)
        {
            var preferences = DoSetSocialEventListToPreferences(
                    await PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                        .LoadPreferencesAsync(GetSocialEventListLabel)
                        .ConfigureAwait(false), data, accountProxy, uri);
            if (preferences == null)
            {
                return false;
            }

            return await preferences.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the PUT that sets one status on several events. The JSON body is rebuilt on every
        /// attempt, and any wrapper Ok status counts as success.
        /// </summary>
        private static async Task<SetSocialEventStatusResult> SetSocialEventStatusFromUriAsync(
            AccountProxy accountProxy, Uri uri, List<string> eventIdList, SocialEventStatus status)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!await accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new SetSocialEventStatusResult
                    {
                        Status = SetSocialEventStatusStatus.InvalidUri
                    };
                }

                // Blank ids are left out of the "ids" array. An empty or all-blank eventIdList
                // still sends a request, with an empty array.
                var idList = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var eventId in eventIdList.Where(eventId => !string.IsNullOrWhiteSpace(eventId)))
                {
                    idList.Append(eventId);
                }

                // With ids "e1" and "e2" the body becomes {"ids":["e1","e2"],"status":<description
                // of status>}; the status key is the same constant the list parser reads.
                var data = JsonFactory.GetInstance().CreateJsonObject()
                    .Put("ids", idList)
                    .Put(ResponseJsonKeyGetSocialEventListStatus, status.GetDescription());

                var response = await serviceRequest
                    .SetVerb("PUT")
                    .SetContentType("application/json")
                    .SetBody(data.ToString())
                    .ProcessAsync().ConfigureAwait(false);
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return new SetSocialEventStatusResult
                    {
                        Status = SetSocialEventStatusStatus.Ok
                    };
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new SetSocialEventStatusResult
                    {
                        Status = SetSocialEventStatusStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new SetSocialEventStatusResult
                    {
                        Status = SetSocialEventStatusStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new SetSocialEventStatusResult
                    {
                        Status = SetSocialEventStatusStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new SetSocialEventStatusResult
                    {
                        Status = SetSocialEventStatusStatus.ServerNotAvailable
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return new SetSocialEventStatusResult
            {
                Status = SetSocialEventStatusStatus.Unknown
            };
        }

        /// <summary>
        /// Loads the profile store, writes the profile through DoSetUserProfileToPreferences and
        /// commits; it returns the commit result, or false if the helper returned null.
        /// </summary>
        private static async Task<bool> SetUserProfileToPreferencesAsync(AccountProxy accountProxy, UserInfo data,
            Uri uri)
        {
            var preferences = DoSetUserProfileToPreferences(
                    await PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferencesAsync(GetUserProfileLabel)
                        .ConfigureAwait(false), data, accountProxy, uri);
            if (preferences == null)
            {
                return false;
            }

            return await preferences.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Blocking twin of AcceptFriendRequestFromUriAsync. It uses TokenVerifyManually and
        /// Process instead of their async forms, with the same status order and retry rules.
        /// </summary>
        private static AcceptFriendRequestResult AcceptFriendRequestFromUri(AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.InvalidUri
                    };
                }

                var response = serviceRequest
                    .SetVerb("PUT")
                    .SetContentType("application/json")
                    .SetBody("{}")
                    .Process();
                // As in the async version, a 204 reply is checked before Ok and maps to
                // RequestNotExist.
                if (response.HttpStatus == System.Net.HttpStatusCode.NoContent)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.RequestNotExist
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.Ok
                    };
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.UserNotEnroll
                    };
                }

                // A 409 is split by the code in its body; a 409 with an unmatched code falls
                // through to the generic checks.
                if (response.HttpStatus == System.Net.HttpStatusCode.Conflict)
                {
                    if (response.Content.Contains("40902"))
                    {
                        return new AcceptFriendRequestResult
                        {
                            Status = AcceptFriendRequestStatus.UserFriendReachMax
                        };
                    }

                    if (response.Content.Contains("40903"))
                    {
                        return new AcceptFriendRequestResult
                        {
                            Status = AcceptFriendRequestStatus.PublicIdFriendReachMax
                        };
                    }

                    if (response.Content.Contains("40907"))
                    {
                        return new AcceptFriendRequestResult
                        {
                            Status = AcceptFriendRequestStatus.FriendAlready
                        };
                    }
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new AcceptFriendRequestResult
                    {
                        Status = AcceptFriendRequestStatus.ServerNotAvailable
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return new AcceptFriendRequestResult
            {
                Status = AcceptFriendRequestStatus.Unknown
            };
        }

        /// <summary>
        /// Blocking twin of CreateFriendRequestFromUriAsync. It recognizes success by HTTP 201 and
        /// splits the 403 and 409 replies by codes in the body.
        /// </summary>
        private static CreateFriendRequestResult CreateFriendRequestFromUri(AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new CreateFriendRequestResult
                    {
                        Status = CreateFriendRequestStatus.InvalidUri
                    };
                }

                var response = serviceRequest
                    .SetVerb("POST")
                    .SetContentType("application/json")
                    .SetBody("{}")
                    .Process();
                if (response.HttpStatus == System.Net.HttpStatusCode.Created)
                {
                    return new CreateFriendRequestResult
                    {
                        Status = CreateFriendRequestStatus.Ok
                    };
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.NoContent)
                {
                    return new CreateFriendRequestResult
                    {
                        Status = CreateFriendRequestStatus.PublicIdNotFound
                    };
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    if (response.Content.Contains("40301"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.UserNotEnroll
                        };
                    }

                    if (response.Content.Contains("40302"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.PublicIdSetPrivate
                        };
                    }
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Conflict)
                {
                    if (response.Content.Contains("40901"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.SendRequestToSelf
                        };
                    }

                    if (response.Content.Contains("40902"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.UserFriendReachMax
                        };
                    }

                    if (response.Content.Contains("40903"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.PublicIdFriendReachMax
                        };
                    }

                    if (response.Content.Contains("40905"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.UserRequestAlready
                        };
                    }

                    if (response.Content.Contains("40906"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.OtherSideRequestAlready
                        };
                    }

                    if (response.Content.Contains("40907"))
                    {
                        return new CreateFriendRequestResult
                        {
                            Status = CreateFriendRequestStatus.FriendAlready
                        };
                    }
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new CreateFriendRequestResult
                    {
                        Status = CreateFriendRequestStatus.NetworkError
                    };
                }

                // As in the async path, "40904" anywhere in the body maps to ServerError once the
                // 403 and 409 branches have been passed.
                if (response.Status == ServiceResponse.ResponseStatus.ServerError || response.Content.Contains("40904"))
                {
                    return new CreateFriendRequestResult
                    {
                        Status = CreateFriendRequestStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new CreateFriendRequestResult
                    {
                        Status = CreateFriendRequestStatus.ServerNotAvailable
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return new CreateFriendRequestResult
            {
                Status = CreateFriendRequestStatus.Unknown
            };
        }

        /// <summary>
        /// Blocking twin of DeleteFriendFromUriAsync. It sends a DELETE without a body and treats
        /// 204 as NotFriend.
        /// </summary>
        private static DeleteFriendResult DeleteFriendFromUri(AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.InvalidUri
                    };
                }

                var response = serviceRequest
                    .SetVerb("DELETE")
                    .SetContentType("application/json")
                    .Process();
                if (response.HttpStatus == System.Net.HttpStatusCode.NoContent)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.NotFriend
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.Ok
                    };
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new DeleteFriendResult
                    {
                        Status = DeleteFriendStatus.ServerNotAvailable
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return new DeleteFriendResult
            {
                Status = DeleteFriendStatus.Unknown
            };
        }

        /// <summary>
        /// Every Do...ServiceUriWith builder resolves the base address the same way and then
        /// appends its own path. The base address is, in order: the config key, the country
        /// settings' "friend" base URI, and finally FeatureFactory.Internal.StoreUserBaseUri when
        /// the result is blank.
        /// </summary>
        private static Uri DoGetAcceptFriendRequestServiceUriWith(CountrySettingManager.CountrySettings countrySettings,
            string targetPublicId)
        {
            // The country-settings value is only the default passed to Config.Get, so a configured
            // BraribexTellemexPlatformStoreUserBaseUri takes precedence. countrySettings may be
            // null; the null-conditional calls then make the default null.
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUserBaseUri",
                countrySettings?.GetServiceBaseUri("friend")?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                // Used when neither config nor country settings produced a non-blank value.
                baseUri = FeatureFactory.Internal.StoreUserBaseUri;
            }

            var path = string.Format(AcceptFriendRequestUriPathTemplate, targetPublicId);
            // Trailing slashes are trimmed because every path starts with "/". For example,
            // "base/" plus "/api/friend/v1/friend-request/accept/p1" gives
            // "base/api/friend/v1/friend-request/accept/p1" with one slash.
            return new Uri(baseUri.TrimEnd('/') + path);
        }

        private static Uri DoGetCreateFriendRequestServiceUriWith(CountrySettingManager.CountrySettings countrySettings,
            string targetPublicId)
        {
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUserBaseUri",
                countrySettings?.GetServiceBaseUri("friend")?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreUserBaseUri;
            }

            var path = string.Format(CreateFriendRequestUriPathTemplate, targetPublicId);
            return new Uri(baseUri.TrimEnd('/') + path);
        }

        private static Uri DoGetDeleteFriendServiceUriWith(CountrySettingManager.CountrySettings countrySettings,
            string targetPublicId)
        {
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUserBaseUri",
                countrySettings?.GetServiceBaseUri("friend")?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreUserBaseUri;
            }

            var path = string.Format(DeleteFriendUriPathTemplate, targetPublicId);
            return new Uri(baseUri.TrimEnd('/') + path);
        }

        /// <summary>
        /// Decodes the cached friend list. A null proxy gives InvalidData. A checksum mismatch, a
        /// body that is not JSON, or an empty store all give Ok with an empty list. Stored entries
        /// missing a field are skipped.
        /// </summary>
        private static GetFriendListResult DoGetFriendListFromPreferences(Preferences preferences,
            AccountProxy accountProxy, Uri uri)
        {
            if (accountProxy == null)
            {
                return new GetFriendListResult
                {
                    Status = GetFriendListStatus.InvalidData
                };
            }

            var result = new GetFriendListResult
            {
                Status = GetFriendListStatus.Ok
            };
            // The key is the SHA-1 hex of "<accountId>_<uri>", so each account and URI pair has
            // its own entry. For example, account "a1" and the anchor-free list URI hash to one
            // fixed 40-character hex string.
            var checksumKey = GetChecksumKey(new[] { accountProxy.GetId(), uri.ToString() });
            // The stored hex text is passed to DecryptFromHex and checked before it is parsed.
            var data = Util.StringExtension.DecryptFromHex(preferences.ParseString(checksumKey + KeySuffixData));
            var expectedChecksum = preferences.ParseString(checksumKey + KeySuffixChecksum);
            // The checksum mixes in the machine id, so an entry copied from another machine, or
            // one whose data was altered, does not match.
            var actualChecksum = GetDataChecksum(data);
            if (!actualChecksum.Equals(expectedChecksum))
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Data {checksumKey} is corrupted. Expected: {expectedChecksum}, actual: {actualChecksum}",
                        "DoGetFriendListFromPreferences");
                // On mismatch the result is still Ok, but with an empty list, so callers in Cache
                // mode see no friends instead of an error status.
                return result;
            }

            var jsonData = JsonFactory.GetInstance().GetJsonObject(data);
            if (jsonData == null)
            {
                return result;
            }

            // Entries sit in the "rq" array of the cached object.
            var requests = jsonData.ParseJsonArray(LocalJsonKeyGetFriendListRequests);
            for (var i = 0; i < requests.Size(); i++)
            {
                var jsonObject = requests.ParseJsonObject(i);
                if (jsonObject == null)
                {
                    continue;
                }

                var publicId = jsonObject.ParseString(LocalJsonKeyGetFriendListPublicId);
                var userName = jsonObject.ParseString(LocalJsonKeyGetFriendListUserName);
                var avatar = jsonObject.ParseString(LocalJsonKeyGetFriendListAvatar);
                if (string.IsNullOrWhiteSpace(publicId) || string.IsNullOrWhiteSpace(userName) ||
                    string.IsNullOrWhiteSpace(avatar))
                {
                    continue;
                }

                // The friend count is read without any check; the required fields are only the
                // public id, name and avatar.
                var friendCount = jsonObject.ParseInt(LocalJsonKeyGetFriendListFriendCount);
                result.FriendList.Add(new UserInfo
                {
                    PublicId = publicId,
                    UserName = userName,
                    Avatar = avatar,
                    FriendCount = friendCount,
                    IsFriend = true
                });
            }

            return result;
        }

        /// <summary>
        /// Builds the friend list URI. For page size 20, appId "g7" and anchor 40 the path is
        /// "/api/friend/v1/friends?pageSize=20&amp;appId=g7&amp;anchor=40". A blank appId and
        /// anchor -1 leave out their parameters.
        /// </summary>
        private static Uri DoGetGetFriendListServiceUriWith(CountrySettingManager.CountrySettings countrySettings,
            int anchor, string appId)
        {
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUserBaseUri",
                countrySettings?.GetServiceBaseUri("friend")?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreUserBaseUri;
            }

            var path = string.Format(GetFriendListUriPathTemplate, GetGetFriendListPageSize());
            // The appId is appended as it is given.
            if (!string.IsNullOrWhiteSpace(appId))
            {
                path = string.Format("{0}&appId={1}", path, appId);
            }

            // -1 is the marker for "no anchor"; it is used for the first request and for the cache
            // key.
            if (anchor != -1)
            {
                path = string.Format("{0}&anchor={1}", path, anchor);
            }

            return new Uri(baseUri.TrimEnd('/') + path);
        }

        /// <summary>
        /// Builds the event list query. Each non-All filter adds one parameter, pageSize is always
        /// present, and appId and anchor are added when set. For example, statuses [All, S] with
        /// type All, expiration All, page size 20 and anchor -1 give
        /// "/api/friend/v1/requests?status=&lt;S&gt;&amp;pageSize=20".
        /// </summary>
        private static Uri DoGetGetSocialEventListServiceUriWith(CountrySettingManager.CountrySettings countrySettings,
            List<SocialEventStatus> statusList, SocialEventType type, SocialEventExpiration expiration, string appId,
            int anchor)
        {
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUserBaseUri",
                countrySettings?.GetServiceBaseUri("friend")?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreUserBaseUri;
            }

            var queryList = new List<string>();
            var statusDescriptionList = new List<string>();
            // All entries in the status list are ignored. A list holding only All adds no status
            // parameter, the same as a null or empty list.
            if (statusList != null && statusList.Count > 0)
            {
                foreach (var socialEventStatus in statusList)
                {
                    if (socialEventStatus != SocialEventStatus.All)
                    {
                        statusDescriptionList.Add(socialEventStatus.GetDescription());
                    }
                }
            }

            if (statusDescriptionList.Count > 0)
            {
                // Several statuses are joined with commas into one parameter, for example
                // "status=<A>,<B>".
                queryList.Add("status=" + string.Join(",", statusDescriptionList.ToArray()));
            }

            if (type != SocialEventType.All)
            {
                queryList.Add("type=" + type.GetDescription());
            }

            if (expiration != SocialEventExpiration.All)
            {
                queryList.Add("expired=" + expiration.GetDescription());
            }

            // Because pageSize is always added, queryList is never empty and the "?" below always
            // has something after it.
            queryList.Add("pageSize=" + GetGetSocialEventListPageSize());
            if (!string.IsNullOrWhiteSpace(appId))
            {
                queryList.Add("appId=" + appId);
            }

            if (anchor != -1)
            {
                queryList.Add("anchor=" + anchor);
            }

            var path = GetSocialEventListUriPathTemplate + "?" + string.Join("&", queryList.ToArray());
            return new Uri(baseUri.TrimEnd('/') + path);
        }

        /// <summary>
        /// Builds "/api/friend/v1/profile/&lt;publicId&gt;", or "/api/friend/v1/profile" when
        /// publicId is blank.
        /// </summary>
        private static Uri DoGetGetUserProfileServiceUriWith(CountrySettingManager.CountrySettings countrySettings,
            string publicId)
        {
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUserBaseUri",
                countrySettings?.GetServiceBaseUri("friend")?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreUserBaseUri;
            }

            var path = GetUserProfileUriPathTemplate;
            if (!string.IsNullOrWhiteSpace(publicId))
            {
                path = path + "/" + publicId;
            }

            return new Uri(baseUri.TrimEnd('/') + path);
        }

        /// <summary>
        /// Builds the count URI. A null status list and type All give the bare count path with no
        /// "?". A status list and a non-All type give
        /// "?status=&lt;A&gt;,&lt;B&gt;&amp;type=&lt;T&gt;".
        /// </summary>
        private static Uri DoGetPullSocialEventCountServiceUriWith(CountrySettingManager.CountrySettings countrySettings,
            List<SocialEventStatus> statusList, SocialEventType type)
        {
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUserBaseUri",
                countrySettings?.GetServiceBaseUri("friend")?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreUserBaseUri;
            }

            var statusQuery = string.Empty;
            if (statusList != null)
            {
                var statusDescriptionList = new List<string>();
                foreach (var socialEventStatus in statusList)
                {
                    if (socialEventStatus != SocialEventStatus.All)
                    {
                        statusDescriptionList.Add(socialEventStatus.GetDescription());
                    }
                }

                // If every entry was All, the join yields an empty string and no status parameter
                // is added.
                statusQuery = string.Join(",", statusDescriptionList.ToArray());
                if (!string.IsNullOrWhiteSpace(statusQuery))
                {
                    statusQuery = "status=" + statusQuery;
                }
            }

            var typeQuery = string.Empty;
            if (type != SocialEventType.All)
            {
                typeQuery = "type=" + type.GetDescription();
            }

            var queryList = new List<string>();
            if (!string.IsNullOrWhiteSpace(statusQuery))
            {
                queryList.Add(statusQuery);
            }

            if (!string.IsNullOrWhiteSpace(typeQuery))
            {
                queryList.Add(typeQuery);
            }

            // The "?" is added only when at least one filter survived.
            var path = PullSocialEventCountUriPathTemplate +
                    (queryList.Count > 0 ? "?" + string.Join("&", queryList.ToArray()) : "");
            return new Uri(baseUri.TrimEnd('/') + path);
        }

        private static Uri DoGetRejectFriendRequestServiceUriWith(CountrySettingManager.CountrySettings countrySettings,
            string targetPublicId)
        {
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUserBaseUri",
                countrySettings?.GetServiceBaseUri("friend")?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreUserBaseUri;
            }

            var path = string.Format(RejectFriendRequestUriPathTemplate, targetPublicId);
            return new Uri(baseUri.TrimEnd('/') + path);
        }

        /// <summary>
        /// Builds the search URI. Keyword "bob" and page size 10 give
        /// "/api/friend/v1/users?keyword=bob&amp;pageSize=10", and anchor 30 appends
        /// "&amp;anchor=30". The keyword is inserted by string.Format as it is given.
        /// </summary>
        private static Uri DoGetSearchUserListServiceUriWith(CountrySettingManager.CountrySettings countrySettings,
            string keyword, int anchor)
        {
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUserBaseUri",
                countrySettings?.GetServiceBaseUri("friend")?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreUserBaseUri;
            }

            var path = string.Format(SearchUserListUriPathTemplate, keyword, GetSearchUserListPageSize());
            if (anchor != -1)
            {
                path = string.Format("{0}&anchor={1}", path, anchor);
            }

            return new Uri(baseUri.TrimEnd('/') + path);
        }

        /// <summary>
        /// The status update targets the bare requests path; the ids and status travel in the
        /// request body.
        /// </summary>
        private static Uri DoGetSetSocialEventStatusServiceUriWith(CountrySettingManager.CountrySettings countrySettings)
        {
            var baseUri = Config.GetInstance().Get("BraribexTellemexPlatformStoreUserBaseUri",
                countrySettings?.GetServiceBaseUri("friend")?.ToString());
            if (string.IsNullOrWhiteSpace(baseUri))
            {
                baseUri = FeatureFactory.Internal.StoreUserBaseUri;
            }

            return new Uri(baseUri.TrimEnd('/') + SetSocialEventStatusUriPathTemplate);
        }

        /// <summary>
        /// Decodes the cached social event list for this account and URI. Each stored entry must
        /// have a recognized type and status other than All, plus an id, a public id, a name and an
        /// avatar; otherwise it is skipped.
        /// </summary>
        private static GetSocialEventListResult DoGetSocialEventListFromPreferences(Preferences preferences,
            AccountProxy accountProxy, Uri uri)
        {
            if (accountProxy == null)
            {
                return new GetSocialEventListResult
                {
                    Status = GetSocialEventListStatus.InvalidData
                };
            }

            var result = new GetSocialEventListResult
            {
                Status = GetSocialEventListStatus.Ok
            };
            var checksumKey = GetChecksumKey(new[] { accountProxy.GetId(), uri.ToString() });
            var data = Util.StringExtension.DecryptFromHex(preferences.ParseString(checksumKey + KeySuffixData));
            var expectedChecksum = preferences.ParseString(checksumKey + KeySuffixChecksum);
            var actualChecksum = GetDataChecksum(data);
            // A checksum mismatch is logged here.
            if (!actualChecksum.Equals(expectedChecksum))
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Data {checksumKey} is corrupted. Expected: {expectedChecksum}, actual: {actualChecksum}",
                        "DoGetSocialEventListFromPreferences");
            }

            var jsonData = JsonFactory.GetInstance().GetJsonObject(data);
            if (jsonData == null)
            {
                return result;
            }

            var requests = jsonData.ParseJsonArray(LocalJsonKeyGetSocialEventListRequests);
            for (var i = 0; i < requests.Size(); i++)
            {
                var jsonObject = requests.ParseJsonObject(i);
                if (jsonObject == null)
                {
                    continue;
                }

                var typeStr = jsonObject.ParseString(LocalJsonKeyGetSocialEventListType);
                if (string.IsNullOrWhiteSpace(typeStr))
                {
                    continue;
                }

                // The stored description is matched against each SocialEventType value. When
                // nothing matches, FirstOrDefault yields the enum's default value, and entries
                // that resolve to All are skipped.
                var type = Enum.GetValues(typeof(SocialEventType)).Cast<SocialEventType>()
                    .Where(t => t.GetDescription() == typeStr).FirstOrDefault();
                if (type == SocialEventType.All)
                {
                    continue;
                }

                var statusStr = jsonObject.ParseString(LocalJsonKeyGetSocialEventListStatus);
                if (string.IsNullOrWhiteSpace(statusStr))
                {
                    continue;
                }

                // Status is resolved the same way, by comparing descriptions, with All treated as
                // "no usable status".
                var status = Enum.GetValues(typeof(SocialEventStatus)).Cast<SocialEventStatus>()
                    .Where(s => s.GetDescription() == statusStr).FirstOrDefault();
                if (status == SocialEventStatus.All)
                {
                    continue;
                }

                var id = jsonObject.ParseString(LocalJsonKeyGetSocialEventListId);
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                var publicId = jsonObject.ParseString(LocalJsonKeyGetSocialEventListPublicId);
                if (string.IsNullOrWhiteSpace(publicId))
                {
                    continue;
                }

                var userName = jsonObject.ParseString(LocalJsonKeyGetSocialEventListUserName);
                if (string.IsNullOrWhiteSpace(userName))
                {
                    continue;
                }

                var avatar = jsonObject.ParseString(LocalJsonKeyGetSocialEventListAvatar);
                if (string.IsNullOrWhiteSpace(avatar))
                {
                    continue;
                }

                // An empty stored "eu" string, which is what the writer stores for a null
                // EventUri, is read back as null.
                Uri eventUri = null;
                var eventUriStr = jsonObject.ParseString(LocalJsonKeyGetSocialEventListEventUri);
                if (!string.IsNullOrWhiteSpace(eventUriStr))
                {
                    // The stored string must be a valid absolute URI; otherwise the Uri
                    // constructor throws UriFormatException out of this method.
                    eventUri = new Uri(eventUriStr);
                }

                result.EventList.Add(new SocialEvent
                {
                    Id = id,
                    Sender = new UserInfo
                    {
                        PublicId = publicId,
                        UserName = userName,
                        Avatar = avatar
                    },
                    Status = status,
                    Type = type,
                    EventUri = eventUri
                });
            }

            return result;
        }

        /// <summary>
        /// Decodes the cached profile for this account and URI. It returns Ok with a Profile only
        /// when the public id, name and avatar are all present; every other outcome, including an
        /// empty store, returns InvalidData.
        /// </summary>
        private static GetUserProfileResult DoGetUserProfileFromPreferences(Preferences preferences,
            AccountProxy accountProxy, Uri uri)
        {
            if (accountProxy == null)
            {
                return new GetUserProfileResult
                {
                    Status = GetUserProfileStatus.InvalidData
                };
            }

            // The result starts as InvalidData and is switched to Ok only after every required
            // field has passed, so each early return reports InvalidData.
            var result = new GetUserProfileResult
            {
                Status = GetUserProfileStatus.InvalidData
            };
            var checksumKey = GetChecksumKey(new[] { accountProxy.GetId(), uri.ToString() });
            var data = Util.StringExtension.DecryptFromHex(preferences.ParseString(checksumKey + KeySuffixData));
            var expectedChecksum = preferences.ParseString(checksumKey + KeySuffixChecksum);
            var actualChecksum = GetDataChecksum(data);
            // A checksum mismatch is logged here.
            if (!actualChecksum.Equals(expectedChecksum))
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Data {checksumKey} is corrupted. Expected: {expectedChecksum}, actual: {actualChecksum}",
                        "DoGetUserProfileFromPreferences");
            }

            var jsonData = JsonFactory.GetInstance().GetJsonObject(data);
            if (jsonData == null)
            {
                return result;
            }

            var publicId = jsonData.ParseString(LocalJsonKeyGetUserProfilePublicId);
            if (string.IsNullOrWhiteSpace(publicId))
            {
                return result;
            }

            var userName = jsonData.ParseString(LocalJsonKeyGetUserProfileUserName);
            if (string.IsNullOrWhiteSpace(userName))
            {
                return result;
            }

            var avatar = jsonData.ParseString(LocalJsonKeyGetUserProfileAvatar);
            if (string.IsNullOrWhiteSpace(avatar))
            {
                return result;
            }

            // The friend count is read without validation and stored together with the three
            // required fields.
            var friendCount = jsonData.ParseInt(LocalJsonKeyGetUserProfileFriendCount);
            result.Status = GetUserProfileStatus.Ok;
            result.Profile = new UserInfo();
            result.Profile.PublicId = publicId;
            result.Profile.UserName = userName;
            result.Profile.Avatar = avatar;
            result.Profile.FriendCount = friendCount;

            return result;
        }

        /// <summary>
        /// Encodes the friend list into the store but does not commit. A null data, proxy or uri
        /// returns the store unchanged, so the caller's commit still runs with no new entry.
        /// </summary>
        private static Preferences DoSetFriendListToPreferences(Preferences preferences, List<UserInfo> data,
            AccountProxy accountProxy, Uri uri)
        {
            if (data == null || accountProxy == null || uri == null)
            {
                return preferences;
            }

            var requests = JsonFactory.GetInstance().CreateJsonArray();
            foreach (var userInfo in data)
            {
                var publicId = userInfo.PublicId;
                var userName = userInfo.UserName;
                var avatar = userInfo.Avatar;
                // Only a blank public id is skipped when writing; a blank name or avatar is
                // written but will be skipped on read.
                if (string.IsNullOrWhiteSpace(publicId))
                {
                    continue;
                }

                var friendCount = userInfo.FriendCount;
                var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                    .Put(LocalJsonKeyGetFriendListPublicId, publicId)
                    .Put(LocalJsonKeyGetFriendListUserName, userName)
                    .Put(LocalJsonKeyGetFriendListAvatar, avatar)
                    .Put(LocalJsonKeyGetFriendListFriendCount, friendCount);
                requests.Append(jsonObject);
            }

            var content = JsonFactory.GetInstance().CreateJsonObject()
                .Put(LocalJsonKeyGetFriendListRequests, requests).ToString();
            // The key is made exactly as in DoGetFriendListFromPreferences; the uri passed in must
            // be the same anchor-free one, or the entry will not be found on read.
            var checksumKey = GetChecksumKey(new[] { accountProxy.GetId(), uri.ToString() });
            // Two entries are written: the text from EncryptToHex under "_data" and the checksum
            // of the plain JSON under "_ckm". The reader checks the decoded text against that
            // checksum.
            preferences.Put(checksumKey + KeySuffixData, Util.StringExtension.EncryptToHex(content))
                .Put(checksumKey + KeySuffixChecksum, GetDataChecksum(content));
            return preferences;
        }

        /// <summary>
        /// Encodes the event list into the store without committing. Events missing an id or a
        /// sender field, or whose type or status is All, are left out.
        /// </summary>
        private static Preferences DoSetSocialEventListToPreferences(Preferences preferences, List<SocialEvent> data,
            AccountProxy accountProxy, Uri uri)
        {
            if (data == null || accountProxy == null || uri == null)
            {
                return preferences;
            }

            var requests = JsonFactory.GetInstance().CreateJsonArray();
            foreach (var socialEvent in data)
            {
                var id = socialEvent.Id;
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                var publicId = socialEvent.Sender.PublicId;
                if (string.IsNullOrWhiteSpace(publicId))
                {
                    continue;
                }

                var userName = socialEvent.Sender.UserName;
                if (string.IsNullOrWhiteSpace(userName))
                {
                    continue;
                }

                var avatar = socialEvent.Sender.Avatar;
                // An event of type All is skipped together with the avatar check, because its
                // description would not map back to a usable type on read.
                if (string.IsNullOrWhiteSpace(avatar) || socialEvent.Type == SocialEventType.All)
                {
                    continue;
                }

                var type = socialEvent.Type.GetDescription();
                if (socialEvent.Status == SocialEventStatus.All)
                {
                    continue;
                }

                var status = socialEvent.Status.GetDescription();
                // A null EventUri is written as an empty string, which the reader turns back into
                // null.
                var eventUri = socialEvent.EventUri?.AbsoluteUri ?? string.Empty;
                var jsonObject = JsonFactory.GetInstance().CreateJsonObject()
                    .Put(LocalJsonKeyGetSocialEventListId, id)
                    .Put(LocalJsonKeyGetSocialEventListPublicId, publicId)
                    .Put(LocalJsonKeyGetSocialEventListUserName, userName)
                    .Put(LocalJsonKeyGetSocialEventListAvatar, avatar)
                    .Put(LocalJsonKeyGetSocialEventListType, type)
                    .Put(LocalJsonKeyGetSocialEventListStatus, status)
                    .Put(LocalJsonKeyGetSocialEventListEventUri, eventUri);
                requests.Append(jsonObject);
            }

            var content = JsonFactory.GetInstance().CreateJsonObject()
                .Put(LocalJsonKeyGetSocialEventListRequests, requests).ToString();
            var checksumKey = GetChecksumKey(new[] { accountProxy.GetId(), uri.ToString() });
            preferences.Put(checksumKey + KeySuffixData, Util.StringExtension.EncryptToHex(content))
                .Put(checksumKey + KeySuffixChecksum, GetDataChecksum(content));
            return preferences;
        }

        /// <summary>
        /// Encodes one profile into the store without committing. A profile missing its public id,
        /// name or avatar leaves the store unchanged.
        /// </summary>
        private static Preferences DoSetUserProfileToPreferences(Preferences preferences, UserInfo data,
            AccountProxy accountProxy, Uri uri)
        {
            if (data == null || accountProxy == null || uri == null)
            {
                return preferences;
            }

            var publicId = data.PublicId;
            var userName = data.UserName;
            var avatar = data.Avatar;
            var friendCount = data.FriendCount;
            if (string.IsNullOrWhiteSpace(publicId) || string.IsNullOrWhiteSpace(userName) ||
                string.IsNullOrWhiteSpace(avatar))
            {
                return preferences;
            }

            var content = JsonFactory.GetInstance().CreateJsonObject()
                .Put(LocalJsonKeyGetUserProfilePublicId, publicId)
                .Put(LocalJsonKeyGetUserProfileUserName, userName)
                .Put(LocalJsonKeyGetUserProfileAvatar, avatar)
                .Put(LocalJsonKeyGetUserProfileFriendCount, friendCount)
                .ToString();
            // The profile URI includes the public id, so each profile has its own cache entry.
            var checksumKey = GetChecksumKey(new[] { accountProxy.GetId(), uri.ToString() });
            preferences.Put(checksumKey + KeySuffixData, Util.StringExtension.EncryptToHex(content))
                .Put(checksumKey + KeySuffixChecksum, GetDataChecksum(content));
            return preferences;
        }

        /// <summary>
        /// Blocking counterpart of GetAcceptFriendRequestServiceUriWithAsync; it reads the country
        /// settings synchronously.
        /// </summary>
        private static Uri GetAcceptFriendRequestServiceUriWith(AccountProxy accountProxy, string targetPublicId)
        {
            return DoGetAcceptFriendRequestServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettings(), targetPublicId);
        }

        /// <summary>
        /// Joins the parts with "_" and hashes the result with SHA-1 in hex, so the preference key
        /// has a fixed length whatever the length of the URI.
        /// </summary>
        private static string GetChecksumKey(IEnumerable<string> data)
        {
            return Sha1.GetInstance().GenerateInHex(string.Join("_", data));
        }

        /// <summary>
        /// Reads the retry count from config. Values below 0 or above ten times the built-in
        /// default fall back to the default; for example, with a default of 3, any value from 0 to
        /// 30 is kept, while -1 or 31 become 3.
        /// </summary>
        private static int GetConnectionRetryCount()
        {
            var defaultStoreUserConnectionRetryCount = FeatureFactory.Internal.StoreUserConnectionRetryCount;
            var connectionRetryCount =
                Config.GetInstance().GetInt("BraribexTellemexPlatformStoreUserConnectionRetryCount",
                    defaultStoreUserConnectionRetryCount);
            if (connectionRetryCount < 0 || connectionRetryCount > defaultStoreUserConnectionRetryCount * 10)
            {
                connectionRetryCount = defaultStoreUserConnectionRetryCount;
            }

            return connectionRetryCount;
        }

        /// <summary>
        /// Reads the pause between attempts in seconds. Values below 0 or above 1000 times the
        /// default fall back to the default; for example, with a default of 2, any value from 0 to
        /// 2000 is kept.
        /// </summary>
        private static int GetConnectionRetryIntervalInSec()
        {
            var defaultStoreUserConnectionRetryIntervalInSec = FeatureFactory.Internal.StoreUserConnectionRetryIntervalInSec;
            var connectionRetryIntervalInSec =
                Config.GetInstance().GetInt("BraribexTellemexPlatformStoreUserConnectionRetryIntervalInSec",
                    defaultStoreUserConnectionRetryIntervalInSec);
            if (connectionRetryIntervalInSec < 0 || connectionRetryIntervalInSec > defaultStoreUserConnectionRetryIntervalInSec * 1000)
            {
                connectionRetryIntervalInSec = defaultStoreUserConnectionRetryIntervalInSec;
            }

            return connectionRetryIntervalInSec;
        }

        /// <summary>
        /// Blocking counterpart of GetCreateFriendRequestServiceUriWithAsync.
        /// </summary>
        private static Uri GetCreateFriendRequestServiceUriWith(AccountProxy accountProxy, string targetPublicId)
        {
            return DoGetCreateFriendRequestServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettings(), targetPublicId);
        }

        /// <summary>
        /// Prefixes the data with "&lt;machineId&gt;_" before hashing with SHA-1, so the same data
        /// gives different checksums on different machines.
        /// </summary>
        private static string GetDataChecksum(string data)
        {
            return Sha1.GetInstance().GenerateInHex(Braribex.Vita.Core.Runtime.Platform.GetMachineId() + "_" + data);
        }

        private static Uri GetDeleteFriendServiceUriWith(AccountProxy accountProxy, string targetPublicId)
        {
            return DoGetDeleteFriendServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettings(), targetPublicId);
        }

        /// <summary>
        /// Loads the friend list store synchronously and decodes the cached entry, following the
        /// same rules as the async path.
        /// </summary>
        private static GetFriendListResult GetFriendListFromPreferences(AccountProxy accountProxy, Uri uri)
        {
            return DoGetFriendListFromPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                .LoadPreferences(GetFriendListLabel), accountProxy, uri);
        }

        /// <summary>
        /// Blocking twin of GetFriendListFromUriAsync, including the "42401" body check and the
        /// fallback to the last unhandled body.
        /// </summary>
        private static GetFriendListResult GetFriendListFromUri(AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetFriendListResult
                    {
                        Status = GetFriendListStatus.InvalidUri
                    };
                }

                var response = serviceRequest
                    .SetAccept("application/json")
                    .Process();
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new GetFriendListResult
                    {
                        Status = GetFriendListStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetFriendListResult
                    {
                        Status = GetFriendListStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError ||
                    response.Content.Contains("42401"))
                {
                    return new GetFriendListResult
                    {
                        Status = GetFriendListStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetFriendListResult
                    {
                        Status = GetFriendListStatus.ServerNotAvailable
                    };
                }

                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }

            return ParseGetFriendListResultFrom(content);
        }

        /// <summary>
        /// Page size for friend lists, taken from config. Values from 1 to 50 are kept; 0, negative
        /// values or anything above 50 fall back to the built-in default.
        /// </summary>
        private static int GetGetFriendListPageSize()
        {
            var defaultStoreUserGetFriendListPageSize = FeatureFactory.Internal.StoreUserGetFriendListPageSize;
            var getFriendListPageSize =
                Config.GetInstance().GetInt("BraribexTellemexPlatformStoreUserGetFriendListPageSize",
                    defaultStoreUserGetFriendListPageSize);
            if (getFriendListPageSize <= 0 || getFriendListPageSize > 50)
            {
                getFriendListPageSize = defaultStoreUserGetFriendListPageSize;
            }

            return getFriendListPageSize;
        }

        private static Uri GetGetFriendListServiceUriWith(AccountProxy accountProxy, int anchor, string appId)
        {
            return DoGetGetFriendListServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettings(), anchor, appId);
        }

        /// <summary>
        /// Page size for social event lists, with the same range of 1 to 50 and the same fallback
        /// to the default.
        /// </summary>
        private static int GetGetSocialEventListPageSize()
        {
            var defaultStoreUserGetSocialEventListPageSize =
                FeatureFactory.Internal.StoreUserGetSocialEventListPageSize;
            var getSocialEventListPageSize =
                Config.GetInstance().GetInt("BraribexTellemexPlatformStoreUserGetSocialEventListPageSize",
                    defaultStoreUserGetSocialEventListPageSize);
            if (getSocialEventListPageSize <= 0 || getSocialEventListPageSize > 50)
            {
                getSocialEventListPageSize = defaultStoreUserGetSocialEventListPageSize;
            }

            return getSocialEventListPageSize;
        }

        /// <summary>
        /// Blocking counterpart of the async event list URI builder; -1 as the anchor gives the
        /// cache-key form.
        /// </summary>
        private static Uri GetGetSocialEventListServiceUriWith(AccountProxy accountProxy,
            List<SocialEventStatus> statusList, SocialEventType type, SocialEventExpiration expiration, string appId,
            int anchor)
        {
            return DoGetGetSocialEventListServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettings(), statusList, type, expiration, appId, anchor);
        }

        private static Uri GetGetUserProfileServiceUriWith(AccountProxy accountProxy, string publicId)
        {
            return DoGetGetUserProfileServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettings(), publicId);
        }

        private static Uri GetPullSocialEventCountServiceUriWith(AccountProxy accountProxy,
            List<SocialEventStatus> statusList, SocialEventType type)
        {
            return DoGetPullSocialEventCountServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettings(), statusList, type);
        }

        private static Uri GetRejectFriendRequestServiceUriWith(AccountProxy accountProxy, string targetPublicId)
        {
            return DoGetRejectFriendRequestServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettings(), targetPublicId);
        }

        /// <summary>
        /// Page size for search, clamped the same way: only values from 1 to 50 are kept.
        /// </summary>
        private static int GetSearchUserListPageSize()
        {
            var defaultStoreUserSearchUserListPageSize = FeatureFactory.Internal.StoreUserSearchUserListPageSize;
            var searchUserListPageSize =
                Config.GetInstance().GetInt("BraribexTellemexPlatformStoreUserSearchUserListPageSize",
                    defaultStoreUserSearchUserListPageSize);
            if (searchUserListPageSize <= 0 || searchUserListPageSize > 50)
            {
                searchUserListPageSize = defaultStoreUserSearchUserListPageSize;
            }

            return searchUserListPageSize;
        }

        private static Uri GetSearchUserListServiceUriWith(AccountProxy accountProxy, string keyword, int anchor)
        {
            return DoGetSearchUserListServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettings(), keyword, anchor);
        }

        private static Uri GetSetSocialEventStatusServiceUriWith(AccountProxy accountProxy)
        {
            return DoGetSetSocialEventStatusServiceUriWith(CountrySettingManagerFactory.GetInstance(accountProxy)
                .GetCountrySettingManager().GetCountrySettings());
        }

        /// <summary>
        /// Loads the social event store synchronously and decodes the cached list.
        /// </summary>
        private static GetSocialEventListResult GetSocialEventListFromPreferences(AccountProxy accountProxy, Uri uri)
        {
            return DoGetSocialEventListFromPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                .LoadPreferences(GetSocialEventListLabel), accountProxy, uri);
        }

        /// <summary>
        /// Blocking twin of GetSocialEventListFromUriAsync; ServerError is decided only by the
        /// wrapper status.
        /// </summary>
        private static GetSocialEventListResult GetSocialEventListFromUri(AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetSocialEventListResult
                    {
                        Status = GetSocialEventListStatus.InvalidUri
                    };
                }

                var response = serviceRequest
                    .SetAccept("application/json")
                    .Process();
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new GetSocialEventListResult
                    {
                        Status = GetSocialEventListStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetSocialEventListResult
                    {
                        Status = GetSocialEventListStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetSocialEventListResult
                    {
                        Status = GetSocialEventListStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetSocialEventListResult
                    {
                        Status = GetSocialEventListStatus.ServerNotAvailable
                    };
                }

                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }

            return ParseGetSocialEventListResultFrom(content);
        }

        /// <summary>
        /// Loads the profile store synchronously and decodes the cached profile.
        /// </summary>
        private static GetUserProfileResult GetUserProfileFromPreferences(AccountProxy accountProxy, Uri uri)
        {
            return DoGetUserProfileFromPreferences(PreferenceFactory.GetInstance<PreferenceFactoryImpl>()
                .LoadPreferences(GetUserProfileLabel), accountProxy, uri);
        }

        /// <summary>
        /// Blocking twin of GetUserProfileFromUriAsync; a 204 reply becomes PublicIdNotFound before
        /// any parsing.
        /// </summary>
        private static GetUserProfileResult GetUserProfileFromUri(AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new GetUserProfileResult
                    {
                        Status = GetUserProfileStatus.InvalidUri
                    };
                }

                var response = serviceRequest
                    .SetAccept("application/json")
                    .Process();
                if (response.HttpStatus == System.Net.HttpStatusCode.NoContent)
                {
                    return new GetUserProfileResult
                    {
                        Status = GetUserProfileStatus.PublicIdNotFound
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new GetUserProfileResult
                    {
                        Status = GetUserProfileStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new GetUserProfileResult
                    {
                        Status = GetUserProfileStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new GetUserProfileResult
                    {
                        Status = GetUserProfileStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new GetUserProfileResult
                    {
                        Status = GetUserProfileStatus.ServerNotAvailable
                    };
                }

                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }

            return ParseGetUserProfileResultFrom(content);
        }

        /// <summary>
        /// Blocking accept: builds the URI synchronously and delegates to
        /// AcceptFriendRequestFromUri.
        /// </summary>
        protected override AcceptFriendRequestResult OnAcceptFriendRequest(string targetPublicId)
        {
            var serviceUri = GetAcceptFriendRequestServiceUriWith(_accountProxy, targetPublicId);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid accept friend request service URI", "OnAcceptFriendRequest");
                return new AcceptFriendRequestResult
                {
                    Status = AcceptFriendRequestStatus.InvalidUri
                };
            }

            return AcceptFriendRequestFromUri(_accountProxy, serviceUri);
        }

        protected override CreateFriendRequestResult OnCreateFriendRequest(string targetPublicId)
        {
            var serviceUri = GetCreateFriendRequestServiceUriWith(_accountProxy, targetPublicId);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid create friend request service URI", "OnCreateFriendRequest");
                return new CreateFriendRequestResult
                {
                    Status = CreateFriendRequestStatus.InvalidUri
                };
            }

            return CreateFriendRequestFromUri(_accountProxy, serviceUri);
        }

        protected override DeleteFriendResult OnDeleteFriend(string targetPublicId)
        {
            var serviceUri = GetDeleteFriendServiceUriWith(_accountProxy, targetPublicId);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid delete friend service URI", "OnDeleteFriend");
                return new DeleteFriendResult
                {
                    Status = DeleteFriendStatus.InvalidUri
                };
            }

            return DeleteFriendFromUri(_accountProxy, serviceUri);
        }

        /// <summary>
        /// Blocking version of OnGetFriendListAsync. It returns the cached list for SyncType.Cache;
        /// otherwise it walks all pages, forces IsFriend to true, and caches the merged list under
        /// the anchor-free URI.
        /// </summary>
        protected override GetFriendListResult OnGetFriendList(ServiceManagerFactory.SyncType syncType, string appId)
        {
            var serviceUriForCache = GetGetFriendListServiceUriWith(_accountProxy, -1, appId);
            if (serviceUriForCache == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid get friend list service URI", "OnGetFriendList");
                return new GetFriendListResult
                {
                    Status = GetFriendListStatus.InvalidUri
                };
            }

            var result = GetFriendListFromPreferences(_accountProxy, serviceUriForCache);
            if (syncType == ServiceManagerFactory.SyncType.Cache)
            {
                return result;
            }

            result = new GetFriendListResult
            {
                Status = GetFriendListStatus.Ok
            };
            do
            {
                // Each page gets a URI built for the current anchor; the first page uses the
                // anchor a new result starts with.
                var serviceUri = GetGetFriendListServiceUriWith(_accountProxy, result.Anchor, appId);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultUserManager))
                        .Error($"Invalid get friend list service URI", "OnGetFriendList");
                    return new GetFriendListResult
                    {
                        Status = GetFriendListStatus.InvalidUri
                    };
                }

                var response = GetFriendListFromUri(_accountProxy, serviceUri);
                if (response.Status != GetFriendListStatus.Ok)
                {
                    // A failed page ends the walk with that page's status and leaves the cache
                    // unchanged.
                    return response;
                }

                result.Anchor = response.Anchor;
                foreach (var userInfo in response.FriendList)
                {
                    if (string.IsNullOrWhiteSpace(userInfo.PublicId) || string.IsNullOrWhiteSpace(userInfo.UserName) ||
                        string.IsNullOrWhiteSpace(userInfo.Avatar))
                    {
                        continue;
                    }

                    result.FriendList.Add(new UserInfo
                    {
                        PublicId = userInfo.PublicId,
                        UserName = userInfo.UserName,
                        Avatar = userInfo.Avatar,
                        FriendCount = userInfo.FriendCount,
                        IsFriend = true
                    });
                }
            } while (result.Anchor != -1);

            result.Status = GetFriendListStatus.Ok;
            // A failed cache write is logged, and the list is still returned as Ok.
            if (!SetFriendListToPreferences(_accountProxy, result.FriendList, serviceUriForCache))
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not save friend list", "OnGetFriendList");
            }

            return result;
        }

        /// <summary>
        /// Blocking version of OnGetSocialEventListAsync. The filters form part of the cache key,
        /// the pages are merged, and incomplete events are dropped.
        /// </summary>
        protected override GetSocialEventListResult OnGetSocialEventList(ServiceManagerFactory.SyncType syncType,
            List<SocialEventStatus> statusList, SocialEventType type, SocialEventExpiration expiration, string appId)
        {
            var serviceUriForCache = GetGetSocialEventListServiceUriWith(_accountProxy, statusList, type, expiration,
                appId, -1);
            if (serviceUriForCache == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid get social event list service URI", "OnGetSocialEventList");
                return new GetSocialEventListResult
                {
                    Status = GetSocialEventListStatus.InvalidUri
                };
            }

            var result = GetSocialEventListFromPreferences(_accountProxy, serviceUriForCache);
            if (syncType == ServiceManagerFactory.SyncType.Cache)
            {
                return result;
            }

            result = new GetSocialEventListResult
            {
                Status = GetSocialEventListStatus.Ok
            };
            do
            {
                var serviceUri = GetGetSocialEventListServiceUriWith(_accountProxy, statusList, type, expiration, appId,
                    result.Anchor);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultUserManager))
                        .Error($"Invalid get social event list service URI", "OnGetSocialEventList");
                    return new GetSocialEventListResult
                    {
                        Status = GetSocialEventListStatus.InvalidUri
                    };
                }

                var response = GetSocialEventListFromUri(_accountProxy, serviceUri);
                if (response.Status != GetSocialEventListStatus.Ok)
                {
                    return response;
                }

                result.Anchor = response.Anchor;
                foreach (var socialEvent in response.EventList)
                {
                    if (string.IsNullOrWhiteSpace(socialEvent.Id) ||
                        string.IsNullOrWhiteSpace(socialEvent.Sender.PublicId) ||
                        string.IsNullOrWhiteSpace(socialEvent.Sender.UserName) ||
                        string.IsNullOrWhiteSpace(socialEvent.Sender.Avatar))
                    {
                        continue;
                    }

                    result.EventList.Add(new SocialEvent
                    {
                        Id = socialEvent.Id,
                        Sender = new UserInfo
                        {
                            PublicId = socialEvent.Sender.PublicId,
                            UserName = socialEvent.Sender.UserName,
                            Avatar = socialEvent.Sender.Avatar
                        },
                        Type = socialEvent.Type,
                        Status = socialEvent.Status,
                        EventUri = socialEvent.EventUri
                    });
                }
            } while (result.Anchor != -1);

            result.Status = GetSocialEventListStatus.Ok;
            if (!SetSocialEventListToPreferences(_accountProxy, result.EventList, serviceUriForCache))
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not save social event list", "OnGetSocialEventList");
            }

            return result;
        }

        /// <summary>
        /// Blocking version of OnGetUserProfileAsync: cached profile for Cache mode, otherwise a
        /// network fetch whose Ok result is then cached.
        /// </summary>
        protected override GetUserProfileResult OnGetUserProfile(ServiceManagerFactory.SyncType syncType,
            string publicId)
        {
            var serviceUri = GetGetUserProfileServiceUriWith(_accountProxy, publicId);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid get user profile service URI", "OnGetUserProfile");
                return new GetUserProfileResult
                {
                    Status = GetUserProfileStatus.InvalidUri
                };
            }

            var result = GetUserProfileFromPreferences(_accountProxy, serviceUri);
            if (syncType == ServiceManagerFactory.SyncType.Cache)
            {
                return result;
            }

            result = GetUserProfileFromUri(_accountProxy, serviceUri);
            if (result.Status != GetUserProfileStatus.Ok)
            {
                return result;
            }

            if (!SetUserProfileToPreferences(_accountProxy, result.Profile, serviceUri))
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not save user profile", "OnGetUserProfile");
            }

            return result;
        }

        /// <summary>
        /// Blocking count: builds the filtered URI and passes it to PullSocialEventCountFromUri.
        /// </summary>
        protected override PullSocialEventCountResult OnPullSocialEventCount(List<SocialEventStatus> statusList,
            SocialEventType type)
        {
            var serviceUri = GetPullSocialEventCountServiceUriWith(_accountProxy, statusList, type);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid pull social event count service URI", "OnPullSocialEventCount");
                return new PullSocialEventCountResult
                {
                    Status = PullSocialEventCountStatus.InvalidUri
                };
            }

            return PullSocialEventCountFromUri(_accountProxy, serviceUri);
        }

        protected override RejectFriendRequestResult OnRejectFriendRequest(string targetPublicId)
        {
            var serviceUri = GetRejectFriendRequestServiceUriWith(_accountProxy, targetPublicId);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid reject friend request service URI", "OnRejectFriendRequest");
                return new RejectFriendRequestResult
                {
                    Status = RejectFriendRequestStatus.InvalidUri
                };
            }

            return RejectFriendRequestFromUri(_accountProxy, serviceUri);
        }

        /// <summary>
        /// Blocking version of OnSearchUserListAsync: walks the pages until the anchor is -1, keeps
        /// complete users, and uses no cache.
        /// </summary>
        protected override SearchUserListResult OnSearchUserList(string keyword)
        {
            var result = new SearchUserListResult();
            do
            {
                var serviceUri = GetSearchUserListServiceUriWith(_accountProxy, keyword, result.Anchor);
                if (serviceUri == null)
                {
                    Logger.GetInstance(typeof(DefaultUserManager))
                        .Error($"Invalid search user list service URI", "OnSearchUserList");
                    return new SearchUserListResult
                    {
                        Status = SearchUserListStatus.InvalidUri
                    };
                }

                var response = SearchUserListFromUri(_accountProxy, serviceUri);
                if (response.Status != SearchUserListStatus.Ok)
                {
                    return response;
                }

                result.Anchor = response.Anchor;
                foreach (var userInfo in response.SearchUserList)
                {
                    if (string.IsNullOrWhiteSpace(userInfo.PublicId) || string.IsNullOrWhiteSpace(userInfo.UserName) ||
                        string.IsNullOrWhiteSpace(userInfo.Avatar))
                    {
                        continue;
                    }

                    result.SearchUserList.Add(new UserInfo
                    {
                        PublicId = userInfo.PublicId,
                        UserName = userInfo.UserName,
                        Avatar = userInfo.Avatar,
                        FriendCount = userInfo.FriendCount,
                        IsFriend = userInfo.IsFriend
                    });
                }
            } while (result.Anchor != -1);

            result.Status = SearchUserListStatus.Ok;
            return result;
        }


        /// <summary>
        /// Blocking status update: builds the requests URI and passes the ids and status on to
        /// SetSocialEventStatusFromUri.
        /// </summary>
        protected override SetSocialEventStatusResult OnSetSocialEventStatus(List<string> eventIdList,
            SocialEventStatus status)
        {
            var serviceUri = GetSetSocialEventStatusServiceUriWith(_accountProxy);
            if (serviceUri == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Invalid set social event read service URI", "OnSetSocialEventStatus");
                return new SetSocialEventStatusResult
                {
                    Status = SetSocialEventStatusStatus.InvalidUri
                };
            }

            return SetSocialEventStatusFromUri(_accountProxy, serviceUri, eventIdList, status);
        }

        /// <summary>
        /// Turns one friend list page body into a result. A body that is not JSON or lacks a
        /// "friends" array gives InvalidResponse. Otherwise the result is Ok with the complete
        /// entries and the page anchor, which falls back to -1 when missing and ends paging.
        /// </summary>
        private static GetFriendListResult ParseGetFriendListResultFrom(string content)
        {
            var data = JsonFactory.GetInstance().GetJsonObject(content);
            if (data == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not parse friend list result: {content}", "ParseGetFriendListResultFrom");
                return new GetFriendListResult
                {
                    Status = GetFriendListStatus.InvalidResponse
                };
            }

            // -1 is passed as the fallback anchor, so a page without an anchor is treated as the
            // last page.
            var anchor = data.ParseInt(ResponseJsonKeyGetFriendListAnchor, -1);
            var friends = data.ParseJsonArray(ResponseJsonKeyGetFriendListFriends);
            if (friends == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not parse friend list: {content}", "ParseGetFriendListResultFrom");
                return new GetFriendListResult
                {
                    Status = GetFriendListStatus.InvalidResponse
                };
            }

            var result = new GetFriendListResult
            {
                Status = GetFriendListStatus.Ok
            };
            for (var i = 0; i < friends.Size(); i++)
            {
                var jsonObject = friends.ParseJsonObject(i);
                if (jsonObject == null)
                {
                    continue;
                }

                var publicId = jsonObject.ParseString(ResponseJsonKeyGetFriendListPublicId);
                var userName = jsonObject.ParseString(ResponseJsonKeyGetFriendListUserName);
                var avatar = jsonObject.ParseString(ResponseJsonKeyGetFriendListAvatar);
                if (string.IsNullOrWhiteSpace(publicId) || string.IsNullOrWhiteSpace(userName) ||
                    string.IsNullOrWhiteSpace(avatar))
                {
                    continue;
                }

                // The friend count is not validated; only the public id, name and avatar decide
                // whether an entry is kept.
                var friendCount = jsonObject.ParseInt(ResponseJsonKeyGetFriendListFriendCount);
                result.FriendList.Add(new UserInfo
                {
                    PublicId = publicId,
                    UserName = userName,
                    Avatar = avatar,
                    FriendCount = friendCount,
                    IsFriend = true
                });
            }

            result.Anchor = anchor;
            return result;
        }

        /// <summary>
        /// Turns one social event page body into a result. Entries need a known type and status
        /// other than All, plus an id and sender fields. JoinGameRequest entries also need a
        /// complete "data" object, from which their event URI is built.
        /// </summary>
        private static GetSocialEventListResult ParseGetSocialEventListResultFrom(string content)
        {
            var data = JsonFactory.GetInstance().GetJsonObject(content);
            if (data == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not parse social event list result: {content}", "ParseGetSocialEventListResultFrom");
                return new GetSocialEventListResult
                {
                    Status = GetSocialEventListStatus.InvalidResponse
                };
            }

            var anchor = data.ParseInt(ResponseJsonKeyGetSocialEventListAnchor, -1);
            var requests = data.ParseJsonArray(ResponseJsonKeyGetSocialEventListRequests);
            if (requests == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not parse social event list: {content}", "ParseGetSocialEventListResultFrom");
                return new GetSocialEventListResult
                {
                    Status = GetSocialEventListStatus.InvalidResponse
                };
            }

            var result = new GetSocialEventListResult
            {
                Status = GetSocialEventListStatus.Ok
            };
            for (var i = 0; i < requests.Size(); i++)
            {
                var jsonObject = requests.ParseJsonObject(i);
                if (jsonObject == null)
                {
                    continue;
                }

                var typeStr = jsonObject.ParseString(ResponseJsonKeyGetSocialEventListType);
                if (string.IsNullOrWhiteSpace(typeStr))
                {
                    continue;
                }

                // When no description matches, FirstOrDefault yields the enum's default value;
                // entries resolving to All are skipped.
                var type = Enum.GetValues(typeof(SocialEventType)).Cast<SocialEventType>()
                    .FirstOrDefault(e => e.GetDescription() == typeStr);
                if (type == SocialEventType.All)
                {
                    continue;
                }

                // The status is not checked for blankness first; a missing status fails to match
                // any description and is dropped through the All check below.
                var statusStr = jsonObject.ParseString(ResponseJsonKeyGetSocialEventListStatus);
                var status = Enum.GetValues(typeof(SocialEventStatus)).Cast<SocialEventStatus>()
                    .FirstOrDefault(e => e.GetDescription() == statusStr);
                if (status == SocialEventStatus.All)
                {
                    continue;
                }

                var id = jsonObject.ParseString(ResponseJsonKeyGetSocialEventListId);
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                var publicId = jsonObject.ParseString(ResponseJsonKeyGetSocialEventListPublicId);
                if (string.IsNullOrWhiteSpace(publicId))
                {
                    continue;
                }

                var userName = jsonObject.ParseString(ResponseJsonKeyGetSocialEventListUserName);
                if (string.IsNullOrWhiteSpace(userName))
                {
                    continue;
                }

                var avatar = jsonObject.ParseString(ResponseJsonKeyGetSocialEventListAvatar);
                if (string.IsNullOrWhiteSpace(avatar))
                {
                    continue;
                }

                Uri eventUri;
                // Only JoinGameRequest events carry an event URI; every other type gets null.
                if (type == SocialEventType.JoinGameRequest)
                {
                    var eventData = jsonObject.ParseJsonObject(ResponseJsonKeyGetSocialEventListData);
                    if (eventData == null)
                    {
                        continue;
                    }

                    var appId = eventData.ParseString(ResponseJsonKeyGetSocialEventListDataAppId);
                    if (string.IsNullOrWhiteSpace(appId))
                    {
                        continue;
                    }

                    var appTitle = eventData.ParseString(ResponseJsonKeyGetSocialEventListDataAppTitle);
                    if (string.IsNullOrWhiteSpace(appTitle))
                    {
                        continue;
                    }

                    var roomName = eventData.ParseString(ResponseJsonKeyGetSocialEventListDataRoomName);
                    if (string.IsNullOrWhiteSpace(roomName))
                    {
                        continue;
                    }

                    // An expiry of 0, which includes a missing value if the parser returns 0 for
                    // it, drops the event.
                    var endTime = eventData.ParseLong(ResponseJsonKeyGetSocialEventListDataEndTime);
                    if (endTime == 0)
                    {
                        continue;
                    }

                    // The start time is not checked and goes into the URI whatever value is read.
                    var startTime = eventData.ParseLong(ResponseJsonKeyGetSocialEventListDataStartTime);

                    eventUri = new Uri(string.Format(@"tellemex-video://room/{0}/{1}/{2}/{3}/{4}", appId, appTitle,
                        roomName, startTime, endTime));
                }
                else
                {
                    eventUri = null;
                }

                result.EventList.Add(new SocialEvent
                {
                    Id = id,
                    Status = status,
                    Sender = new UserInfo
                    {
                        UserName = userName,
                        PublicId = publicId,
                        Avatar = avatar
                    },
                    Type = type,
                    EventUri = eventUri
                });
            }

            result.Anchor = anchor;
            return result;
        }

        /// <summary>
        /// Turns a profile body into a result. A body that is not JSON gives InvalidResponse. A
        /// JSON body missing its public id, name or avatar gives InvalidData, and a complete body
        /// gives Ok with a new UserInfo.
        /// </summary>
        private static GetUserProfileResult ParseGetUserProfileResultFrom(string content)
        {
            var data = JsonFactory.GetInstance().GetJsonObject(content);
            if (data == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not parse user profile result: {content}", "ParseGetUserProfileResultFrom");
                return new GetUserProfileResult
                {
                    Status = GetUserProfileStatus.InvalidResponse
                };
            }

            // The result stays InvalidData until every required field has been read, so each early
            // return carries that status.
            var result = new GetUserProfileResult
            {
                Status = GetUserProfileStatus.InvalidData
            };

            var publicId = data.ParseString(ResponseJsonKeyGetUserProfilePublicId);
            if (string.IsNullOrWhiteSpace(publicId))
            {
                return result;
            }

            var userName = data.ParseString(ResponseJsonKeyGetUserProfileUserName);
            if (string.IsNullOrWhiteSpace(userName))
            {
                return result;
            }

            var avatar = data.ParseString(ResponseJsonKeyGetUserProfileAvatar);
            if (string.IsNullOrWhiteSpace(avatar))
            {
                return result;
            }

            var friendCount = data.ParseInt(ResponseJsonKeyGetUserProfileFriendCount);
            result.Status = GetUserProfileStatus.Ok;
            result.Profile = new UserInfo();
            result.Profile.PublicId = publicId;
            result.Profile.UserName = userName;
            result.Profile.Avatar = avatar;
            result.Profile.FriendCount = friendCount;

            return result;
        }

        /// <summary>
        /// Turns one search page body into a result. A body that is not JSON or lacks a "users"
        /// array gives InvalidResponse. Otherwise complete users are kept together with their
        /// isFriend flag, and the anchor falls back to -1.
        /// </summary>
        private static SearchUserListResult ParseSearchUserListResultFrom(string content)
        {
            var data = JsonFactory.GetInstance().GetJsonObject(content);
            if (data == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not parse search user list result: {content}", "ParseSearchUserListResultFrom");
                return new SearchUserListResult
                {
                    Status = SearchUserListStatus.InvalidResponse
                };
            }

            var anchor = data.ParseInt(ResponseJsonKeySearchUserListAnchor, -1);
            var users = data.ParseJsonArray(ResponseJsonKeySearchUserListUsers);
            if (users == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not parse search user list: {content}", "ParseSearchUserListResultFrom");
                return new SearchUserListResult
                {
                    Status = SearchUserListStatus.InvalidResponse
                };
            }

            var result = new SearchUserListResult
            {
                Status = SearchUserListStatus.Ok
            };
            for (var i = 0; i < users.Size(); i++)
            {
                var jsonObject = users.ParseJsonObject(i);
                if (jsonObject == null)
                {
                    continue;
                }

                var publicId = jsonObject.ParseString(ResponseJsonKeySearchUserListPublicId);
                if (string.IsNullOrWhiteSpace(publicId))
                {
                    continue;
                }

                var userName = jsonObject.ParseString(ResponseJsonKeySearchUserListUserName);
                if (string.IsNullOrWhiteSpace(userName))
                {
                    continue;
                }

                var avatar = jsonObject.ParseString(ResponseJsonKeySearchUserListAvatar);
                if (string.IsNullOrWhiteSpace(avatar))
                {
                    continue;
                }

                var friendCount = jsonObject.ParseInt(ResponseJsonKeySearchUserListFriendCount);
                // isFriend comes from the response for each user; it is the only list where this
                // flag is not forced to true.
                var isFriend = jsonObject.ParseBool(ResponseJsonKeySearchUserListIsFriend);

                result.SearchUserList.Add(new UserInfo
                {
                    PublicId = publicId,
                    UserName = userName,
                    Avatar = avatar,
                    FriendCount = friendCount,
                    IsFriend = isFriend
                });
            }

            result.Anchor = anchor;
            return result;
        }

        /// <summary>
        /// Turns the count body into a result. Any JSON object gives Ok, and the count is whatever
        /// ParseInt returns for the "count" key, with no fallback given here.
        /// </summary>
        private static PullSocialEventCountResult ParsePullSocialEventCountResultFrom(string content)
        {
            var data = JsonFactory.GetInstance().GetJsonObject(content);
            if (data == null)
            {
                Logger.GetInstance(typeof(DefaultUserManager))
                    .Error($"Can not parse pull social event count result: {content}", "ParsePullSocialEventCountResultFrom");
                return new PullSocialEventCountResult
                {
                    Status = PullSocialEventCountStatus.InvalidResponse
                };
            }
            var count = data.ParseInt(ResponseJsonKeyPullSocialEventCountCount);
            return new PullSocialEventCountResult {
                Status = PullSocialEventCountStatus.Ok, Count = count
            };
        }

        /// <summary>
        /// Blocking twin of PullSocialEventCountFromUriAsync; the body it finally chooses goes to
        /// ParsePullSocialEventCountResultFrom.
        /// </summary>
        private static PullSocialEventCountResult PullSocialEventCountFromUri(AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new PullSocialEventCountResult
                    {
                        Status = PullSocialEventCountStatus.InvalidUri
                    };
                }

                var response = serviceRequest
                    .SetAccept("application/json")
                    .Process();
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new PullSocialEventCountResult
                    {
                        Status = PullSocialEventCountStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new PullSocialEventCountResult
                    {
                        Status = PullSocialEventCountStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new PullSocialEventCountResult
                    {
                        Status = PullSocialEventCountStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new PullSocialEventCountResult
                    {
                        Status = PullSocialEventCountStatus.ServerNotAvailable
                    };
                }

                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }

            return ParsePullSocialEventCountResultFrom(content);
        }

        /// <summary>
        /// Blocking twin of RejectFriendRequestFromUriAsync: 204 maps to RequestNotExist, Ok to
        /// success, 403 to UserNotEnroll and any 409 to FriendAlready.
        /// </summary>
        private static RejectFriendRequestResult RejectFriendRequestFromUri(AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.InvalidUri
                    };
                }

                var response = serviceRequest
                    .SetVerb("DELETE")
                    .SetContentType("application/json")
                    .Process();
                if (response.HttpStatus == System.Net.HttpStatusCode.NoContent)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.RequestNotExist
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.Ok
                    };
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.UserNotEnroll
                    };
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Conflict)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.FriendAlready
                    };
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Conflict && response.Content.Contains("40907"))
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.FriendAlready
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new RejectFriendRequestResult
                    {
                        Status = RejectFriendRequestStatus.ServerNotAvailable
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return new RejectFriendRequestResult
            {
                Status = RejectFriendRequestStatus.Unknown
            };
        }

        /// <summary>
        /// Blocking twin of SearchUserListFromUriAsync; it returns the parsed page of the first
        /// non-blank Ok body, or the parse of the last unhandled body.
        /// </summary>
        private static SearchUserListResult SearchUserListFromUri(AccountProxy accountProxy, Uri uri)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            var content = string.Empty;
            var errorContent = string.Empty;
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new SearchUserListResult
                    {
                        Status = SearchUserListStatus.InvalidUri
                    };
                }

                var response = serviceRequest
                    .SetAccept("application/json")
                    .Process();
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    content = response.Content;
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        break;
                    }
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new SearchUserListResult
                    {
                        Status = SearchUserListStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new SearchUserListResult
                    {
                        Status = SearchUserListStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new SearchUserListResult
                    {
                        Status = SearchUserListStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new SearchUserListResult
                    {
                        Status = SearchUserListStatus.ServerNotAvailable
                    };
                }

                errorContent = response.Content;
                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(errorContent))
            {
                content = errorContent;
            }

            return ParseSearchUserListResultFrom(content);
        }

        /// <summary>
        /// Loads the friend list store, writes the entry and commits. The null-conditional operator
        /// turns a null store from the helper into false.
        /// </summary>
        private static bool SetFriendListToPreferences(AccountProxy accountProxy, List<UserInfo> data, Uri uri)
        {
            return DoSetFriendListToPreferences(
                    PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(GetFriendListLabel), data,
                    accountProxy, uri)
                ?.Commit() ?? false;
        }

        /// <summary>
        /// Loads the social event store, writes the entry and commits; a null store gives false.
        /// </summary>
        private static bool SetSocialEventListToPreferences(AccountProxy accountProxy, List<SocialEvent> data, Uri uri)
        {
            return DoSetSocialEventListToPreferences(
                    PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(GetSocialEventListLabel),
                    data, accountProxy, uri)
                ?.Commit() ?? false;
        }

        /// <summary>
        /// Blocking twin of SetSocialEventStatusFromUriAsync. It rebuilds the ids-and-status body
        /// on each attempt and treats any wrapper Ok status as success.
        /// </summary>
        private static SetSocialEventStatusResult SetSocialEventStatusFromUri(AccountProxy accountProxy, Uri uri,
            List<string> eventIdList, SocialEventStatus status)
        {
            var maxRetryCount = GetConnectionRetryCount();
            var retryIntervalInSec = GetConnectionRetryIntervalInSec();
            for (var retryCount = maxRetryCount; retryCount >= 0; --retryCount)
            {
                if (!accountProxy.TokenVerifyManually())
                {
                    accountProxy.RequestTokenRefresh();
                    SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
                    continue;
                }

                var serviceRequest = accountProxy.GetServiceRequest(uri);
                if (serviceRequest == null)
                {
                    return new SetSocialEventStatusResult
                    {
                        Status = SetSocialEventStatusStatus.InvalidUri
                    };
                }

                var idList = JsonFactory.GetInstance().CreateJsonArray();
                foreach (var eventId in eventIdList.Where(eventId => !string.IsNullOrWhiteSpace(eventId)))
                {
                    idList.Append(eventId);
                }

                var data = JsonFactory.GetInstance().CreateJsonObject()
                    .Put("ids", idList)
                    .Put(ResponseJsonKeyGetSocialEventListStatus, status.GetDescription());

                var response = serviceRequest
                    .SetVerb("PUT")
                    .SetContentType("application/json")
                    .SetBody(data.ToString())
                    .Process();
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return new SetSocialEventStatusResult
                    {
                        Status = SetSocialEventStatusStatus.Ok
                    };
                }

                if (response.HttpStatus == System.Net.HttpStatusCode.Forbidden)
                {
                    return new SetSocialEventStatusResult
                    {
                        Status = SetSocialEventStatusStatus.UserNotEnroll
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new SetSocialEventStatusResult
                    {
                        Status = SetSocialEventStatusStatus.NetworkError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new SetSocialEventStatusResult
                    {
                        Status = SetSocialEventStatusStatus.ServerError
                    };
                }

                if (response.Status == ServiceResponse.ResponseStatus.NotAvailable)
                {
                    return new SetSocialEventStatusResult
                    {
                        Status = SetSocialEventStatusStatus.ServerNotAvailable
                    };
                }

                SpinWait.SpinUntil(() => false, TimeSpan.FromSeconds(retryIntervalInSec));
            }

            return new SetSocialEventStatusResult
            {
                Status = SetSocialEventStatusStatus.Unknown
            };
        }

        /// <summary>
        /// Loads the profile store, writes the profile and commits; a null store gives false.
        /// </summary>
        private static bool SetUserProfileToPreferences(AccountProxy accountProxy, UserInfo data, Uri uri)
        {
            return DoSetUserProfileToPreferences(
                    PreferenceFactory.GetInstance<PreferenceFactoryImpl>().LoadPreferences(GetUserProfileLabel), data,
                    accountProxy, uri)
                ?.Commit() ?? false;
        }


        // Field(s)

        private readonly AccountProxy _accountProxy;
    }
}
