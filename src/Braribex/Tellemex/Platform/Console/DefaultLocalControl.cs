/*
 * Implements both ends of a local request/response protocol that runs over an IPC channel, with
 * JSON bodies addressed by REST-style resource paths. DefaultClient builds a request for a
 * resource path and sends it through its IpcChannel.Client. It then turns the JSON reply into a
 * result whose status tells apart a channel that is not ready, no reply, an unusable reply and
 * success. DefaultProvider receives each message through the callback it registers on its
 * IpcChannel.Provider and routes it by resource and verb to a handler. Each handler answers by
 * writing a JSON string with status_code and either a payload or error_msg to the request's
 * channel Input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Braribex.Vita.Core.Diagnostics;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Console
{
    internal class DefaultLocalControl
    {
        /// <summary>
        /// JSON keys of the wire format. The client parses replies with them and the provider
        /// writes replies with them, so renaming one changes both sides of the protocol at once.
        /// </summary>
        protected static string KeyGetHostV1HostId = "id";

        protected static string KeyGetHostV1HostVersion = "version";

        protected static string KeyGetUserV1UserAccessToken = "access_token";

        protected static string KeyGetUserV1UserAccessTokenExpiryTimeInSec = "access_token_expiry_time_in_sec";

        protected static string KeyGetUserV1UserAccessTokenRemainingTimeInSec = "access_token_remaining_time_in_sec";

        protected static string KeyGetUserV1UserList = "users";

        /// <summary>
        /// error_msg is written only on non-200 replies, and the client never reads it; the client
        /// relies on status_code alone.
        /// </summary>
        protected static string KeyMessageRequestErrorMessage = "error_msg";

        /// <summary>
        /// This key is not sent on the wire. The provider stores the decoded path segment under it
        /// in the request header so that the token handler can read it.
        /// </summary>
        protected static string KeyMessageRequestPublicAccountId = "public_account_id";

        protected static string KeyMessageRequestStatusCode = "status_code";

        /// <summary>
        /// Every request method checks in the same order: channel ready, non-blank reply, parsable
        /// JSON, status_code, then payload fields. Each failure maps onto a ClientGenericStatus
        /// value.
        /// </summary>
        public class DefaultClient : LocalControl.Client
        {
            private readonly IpcChannel.Client _ipcChannelClient;

            public DefaultClient(string name)
                : base(name)
            {
                // The channel client is obtained through GetInstance rather than constructed here,
                // and it is then given this control's name.
                _ipcChannelClient = IpcChannel.Client.GetInstance();
                _ipcChannelClient.SetName(name);
            }

            protected override LocalControl.ClientGetHostV1VersionResult OnGetHostV1Version()
            {
                // Without a ready channel no request is sent, and ConnectionNotReady is returned
                // at once.
                if (!OnIsReady())
                {
                    return new LocalControl.ClientGetHostV1VersionResult
                    {
                        Status = LocalControl.ClientGenericStatus.ConnectionNotReady
                    };
                }
                // Only the resource is set before the request is serialized with ToString; the
                // provider routes on this exact string.
                var message = new LocalControl.MessageRequest
                {
                    Resource = "/api/host/v1/version"
                }.ToString();
                var response = _ipcChannelClient.Request(message);
                // A null, empty or whitespace reply is reported as NotAvailable. A reply that is
                // present but unusable is reported as InvalidResponse below.
                if (string.IsNullOrWhiteSpace(response))
                {
                    return new LocalControl.ClientGetHostV1VersionResult
                    {
                        Status = LocalControl.ClientGenericStatus.NotAvailable
                    };
                }
                var jsonResponse = JsonFactory.GetInstance().GetJsonObject(response);
                if (jsonResponse == null)
                {
                    return new LocalControl.ClientGetHostV1VersionResult
                    {
                        Status = LocalControl.ClientGenericStatus.InvalidResponse
                    };
                }
                var statusCode = jsonResponse.ParseInt(KeyMessageRequestStatusCode);
                // Any code other than 200 is logged with the full reply and treated as
                // InvalidResponse, because this endpoint maps no other codes.
                if (statusCode != 200)
                {
                    Logger.GetInstance(typeof(DefaultClient)).Error("Unexpected status code. response: " + response,
                        nameof(OnGetHostV1Version));
                    return new LocalControl.ClientGetHostV1VersionResult
                    {
                        Status = LocalControl.ClientGenericStatus.InvalidResponse
                    };
                }
                var id = jsonResponse.ParseString(KeyGetHostV1HostId);
                var version = jsonResponse.ParseString(KeyGetHostV1HostVersion);
                // Both fields must be present and non-blank, so a 200 reply missing either one is
                // still rejected.
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(version))
                {
                    Logger.GetInstance(typeof(DefaultClient)).Error("Unexpected response: " + response,
                        nameof(OnGetHostV1Version));
                    return new LocalControl.ClientGetHostV1VersionResult
                    {
                        Status = LocalControl.ClientGenericStatus.InvalidResponse
                    };
                }
                return new LocalControl.ClientGetHostV1VersionResult
                {
                    Id = id,
                    Status = LocalControl.ClientGenericStatus.Ok,
                    Version = version
                };
            }

            protected override LocalControl.ClientGetUserV1ListResult OnGetUserV1List()
            {
                if (!OnIsReady())
                {
                    return new LocalControl.ClientGetUserV1ListResult
                    {
                        Status = LocalControl.ClientGenericStatus.ConnectionNotReady
                    };
                }
                var message = new LocalControl.MessageRequest
                {
                    Resource = "/api/user/v1/list"
                }.ToString();
                var response = _ipcChannelClient.Request(message);
                if (string.IsNullOrWhiteSpace(response))
                {
                    return new LocalControl.ClientGetUserV1ListResult
                    {
                        Status = LocalControl.ClientGenericStatus.NotAvailable
                    };
                }
                var jsonResponse = JsonFactory.GetInstance().GetJsonObject(response);
                if (jsonResponse == null)
                {
                    return new LocalControl.ClientGetUserV1ListResult
                    {
                        Status = LocalControl.ClientGenericStatus.InvalidResponse
                    };
                }
                var statusCode = jsonResponse.ParseInt(KeyMessageRequestStatusCode);
                if (statusCode != 200)
                {
                    Logger.GetInstance(typeof(DefaultClient)).Error("Unexpected status code. response: " + response,
                        nameof(OnGetUserV1List));
                    return new LocalControl.ClientGetUserV1ListResult
                    {
                        Status = LocalControl.ClientGenericStatus.InvalidResponse
                    };
                }
                var list = new List<string>();
                // Blank entries in the users array are dropped, so the list can be shorter than
                // the array. An empty array yields Ok with an empty list.
                var array = jsonResponse.ParseJsonArray(KeyGetUserV1UserList);
                for (int i = 0, size = array.Size(); i < size; i++)
                {
                    var publicAccountId = array.ParseString(i);
                    if (!string.IsNullOrWhiteSpace(publicAccountId))
                    {
                        list.Add(publicAccountId);
                    }
                }
                return new LocalControl.ClientGetUserV1ListResult
                {
                    Status = LocalControl.ClientGenericStatus.Ok,
                    UserList = list
                };
            }

            protected override LocalControl.ClientGetUserV1UserAccessTokenResult OnGetUserV1UserAccessToken(
                string userId)
            {
                if (!OnIsReady())
                {
                    return new LocalControl.ClientGetUserV1UserAccessTokenResult
                    {
                        Status = LocalControl.ClientGenericStatus.ConnectionNotReady
                    };
                }
                // The user id is put into the path unchanged. The provider splits the path on
                // slashes and takes the segment at index 4. For example, user id abc gives
                // /api/user/v1/user/abc/accesstoken, whose segments api, user, v1, user, abc,
                // accesstoken put abc at index 4.
                var message = new LocalControl.MessageRequest
                {
                    Resource = "/api/user/v1/user/" + userId + "/accesstoken"
                }.ToString();
                var response = _ipcChannelClient.Request(message);
                if (string.IsNullOrWhiteSpace(response))
                {
                    return new LocalControl.ClientGetUserV1UserAccessTokenResult
                    {
                        Status = LocalControl.ClientGenericStatus.NotAvailable
                    };
                }
                var jsonResponse = JsonFactory.GetInstance().GetJsonObject(response);
                if (jsonResponse == null)
                {
                    return new LocalControl.ClientGetUserV1UserAccessTokenResult
                    {
                        Status = LocalControl.ClientGenericStatus.InvalidResponse
                    };
                }
                var statusCode = jsonResponse.ParseInt(KeyMessageRequestStatusCode);
                // Unlike the other calls, this one maps two non-200 codes. 403, the provider's
                // Forbidden reply, becomes InsufficientPermission, and 404 (no id, no accounts or
                // no match) becomes NotAvailable. Anything else is logged and treated as
                // InvalidResponse.
                switch (statusCode)
                {
                    case 200:
                        break;
                    case 403:
                        return new LocalControl.ClientGetUserV1UserAccessTokenResult
                        {
                            Status = LocalControl.ClientGenericStatus.InsufficientPermission
                        };
                    case 404:
                        return new LocalControl.ClientGetUserV1UserAccessTokenResult
                        {
                            Status = LocalControl.ClientGenericStatus.NotAvailable
                        };
                    default:
                        Logger.GetInstance(typeof(DefaultClient)).Error("Unexpected status code. response: " + response,
                            nameof(OnGetUserV1UserAccessToken));
                        return new LocalControl.ClientGetUserV1UserAccessTokenResult
                        {
                            Status = LocalControl.ClientGenericStatus.InvalidResponse
                        };
                }
                var accessToken = jsonResponse.ParseString(KeyGetUserV1UserAccessToken);
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    Logger.GetInstance(typeof(DefaultClient)).Error("Unexpected access token. response: " + response,
                        nameof(OnGetUserV1UserAccessToken));
                    return new LocalControl.ClientGetUserV1UserAccessTokenResult
                    {
                        Status = LocalControl.ClientGenericStatus.InvalidResponse
                    };
                }
                // Both times are in seconds, because the provider divides millisecond values by
                // 1000. The remaining time is not checked, so a token that had already expired
                // comes back as Ok with a negative remaining time.
                var expiryTimeInSec = jsonResponse.ParseInt(KeyGetUserV1UserAccessTokenExpiryTimeInSec);
                var remainingTimeInSec = jsonResponse.ParseInt(KeyGetUserV1UserAccessTokenRemainingTimeInSec);
                return new LocalControl.ClientGetUserV1UserAccessTokenResult
                {
                    AccessToken = accessToken,
                    AccessTokenExpiryTimeInSec = expiryTimeInSec,
                    AccessTokenRemainingTimeInSec = remainingTimeInSec,
                    Status = LocalControl.ClientGenericStatus.Ok
                };
            }

            protected override bool OnIsReady()
            {
                // Returns false when the channel client is null or reports not ready; every
                // request method checks this first.
                return _ipcChannelClient?.IsReady() ?? false;
            }
        }

        /// <summary>
        /// OnHandleMessage dispatches each incoming message to the On* overrides required by
        /// LocalControl.Provider. These forward to virtual OnOverride* methods that hold the
        /// default replies, so a subclass can replace one endpoint's reply without touching the
        /// routing.
        /// </summary>
        public class DefaultProvider : LocalControl.Provider
        {
            /// <summary>
            /// Static and shared by all instances. Each constructor adds the same single name,
            /// which the set stores only once.
            /// </summary>
            private static readonly HashSet<string> BuiltinSubjectNames = new HashSet<string>();

            /// <summary>
            /// Static cache shared by all instances and keyed two ways: by method name for the host
            /// version reply, and by internal account id for that account's public id. Nothing in
            /// this class removes entries, so cached values last for the life of the process.
            /// </summary>
            private static readonly Dictionary<string, string> ResultCache = new Dictionary<string, string>();

            private readonly IpcChannel.Provider _ipcChannelProvider;

            public DefaultProvider(string name)
                : base(name)
            {
                _ipcChannelProvider = IpcChannel.Provider.GetInstance();
                _ipcChannelProvider.SetName(name);
                // Registering this callback is what connects incoming IPC messages to the routing
                // in OnHandleMessage.
                _ipcChannelProvider.OnMessageHandled = OnHandleMessage;
                BuiltinSubjectNames.Add("BRARIBEX Corp.");
            }

            protected override void OnBadRequest(LocalControl.MessageRequest messageRequest)
            {
                OnOverrideBadRequest(messageRequest);
            }

            protected override void OnForbidden(LocalControl.MessageRequest messageRequest)
            {
                OnOverrideForbidden(messageRequest);
            }

            protected override void OnGetHostV1Version(LocalControl.MessageRequest messageRequest)
            {
                OnOverrideGetHostV1Version(messageRequest);
            }

            protected override void OnGetUserV1List(LocalControl.MessageRequest messageRequest)
            {
                OnOverrideGetUserV1List(messageRequest);
            }

            protected override void OnGetUserV1UserAccessToken(LocalControl.MessageRequest messageRequest)
            {
                OnOverrideGetUserV1UserAccessToken(messageRequest);
            }

            private void OnHandleMessage(IpcChannel ipcChannel, FilePropertiesInfo filePropertiesInfo)
            {
                // With no channel there is nowhere to write a reply, so the message is dropped
                // without a response.
                if (ipcChannel == null)
                {
                    return;
                }
                // Parsing happens before the try block, so an exception thrown here is not turned
                // into a 500 reply.
                var messageRequest = LocalControl.MessageRequest.Parse(ipcChannel);
                try
                {
                    // The resource is checked first and the verb second. A known resource with a
                    // non-GET verb gets 400, and an unknown resource gets 404 whatever its verb.
                    if (messageRequest.Resource.Equals("/api/host/v1/version"))
                    {
                        if (messageRequest.Verb.Equals(LocalControl.MessageRequest.MessageRequestVerb.Get))
                        {
                            OnGetHostV1Version(messageRequest);
                        }
                        else
                        {
                            OnBadRequest(messageRequest);
                        }
                    }
                    else if (Regex.IsMatch(messageRequest.Resource, "/api/user/v1/user/.+/accesstoken"))
                    {
                        if (messageRequest.Verb.Equals(LocalControl.MessageRequest.MessageRequestVerb.Get))
                        {
                            // Only the token endpoint is gated. It proceeds when god user mode is
                            // enabled in the feature set or the caller's file properties pass
                            // OnIsPrivilegeClient; otherwise it answers 403.
                            if (FeatureFactory.GetInstance().GetFeatures().IsGodUserModeEnabled() ||
                                OnIsPrivilegeClient(filePropertiesInfo))
                            {
                                // Empty segments are removed and each segment is percent-decoded.
                                // For /api/user/v1/user/a%40b/accesstoken, the segment at index 4
                                // is a@b.
                                var decodedSplits = messageRequest.Resource.Split(new[] {"/"},
                                        StringSplitOptions.RemoveEmptyEntries)
                                    .Select(Uri.UnescapeDataString).ToArray();
                                var publicAccountId = decodedSplits[4];
                                // The decoded id reaches the handler through the request header,
                                // since the handler receives only the request.
                                messageRequest.Header[KeyMessageRequestPublicAccountId] = publicAccountId;
                                OnGetUserV1UserAccessToken(messageRequest);
                            }
                            else
                            {
                                OnForbidden(messageRequest);
                            }
                        }
                        else
                        {
                            OnBadRequest(messageRequest);
                        }
                    }
                    else if (messageRequest.Resource.Equals("/api/user/v1/list"))
                    {
                        if (messageRequest.Verb.Equals(LocalControl.MessageRequest.MessageRequestVerb.Get))
                        {
                            OnGetUserV1List(messageRequest);
                        }
                        else
                        {
                            OnBadRequest(messageRequest);
                        }
                    }
                    else
                    {
                        OnNotFound(messageRequest);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from a handler is logged and answered with status 500 and
                    // error_msg InternalServerError, so the client still receives a parsable
                    // reply.
                    Logger.GetInstance(typeof(DefaultProvider)).Error("Can not handle ipc channel message:" + ex.Message,
                        nameof(OnHandleMessage));
                    ipcChannel.Input = JsonFactory.GetInstance().CreateJsonObject()
                        .Put(KeyMessageRequestStatusCode, 500)
                        .Put(KeyMessageRequestErrorMessage, HttpStatusCode.InternalServerError.ToString()).ToString();
                }
            }

            protected override bool OnIsPrivilegeClient(FilePropertiesInfo filePropertiesInfo)
            {
                return OnOverrideIsPrivilegeClient(filePropertiesInfo);
            }

            protected override bool OnIsRunning()
            {
                return _ipcChannelProvider?.IsRunning() ?? false;
            }

            protected override void OnNotFound(LocalControl.MessageRequest messageRequest)
            {
                OnOverrideNotFound(messageRequest);
            }

            protected virtual void OnOverrideBadRequest(LocalControl.MessageRequest messageRequest)
            {
                // error_msg carries the HttpStatusCode enum name, here BadRequest; the Forbidden
                // and NotFound replies follow the same pattern.
                messageRequest.Channel.Input = JsonFactory.GetInstance().CreateJsonObject()
                    .Put(KeyMessageRequestStatusCode, 400)
                    .Put(KeyMessageRequestErrorMessage, HttpStatusCode.BadRequest.ToString()).ToString();
            }

            protected virtual void OnOverrideForbidden(LocalControl.MessageRequest messageRequest)
            {
                messageRequest.Channel.Input = JsonFactory.GetInstance().CreateJsonObject()
                    .Put(KeyMessageRequestStatusCode, 403)
                    .Put(KeyMessageRequestErrorMessage, HttpStatusCode.Forbidden.ToString()).ToString();
            }

            protected virtual void OnOverrideGetHostV1Version(LocalControl.MessageRequest messageRequest)
            {
                // The host reply, status code included, is built once and stored under this
                // method's name. Later calls reuse the exact string, so a changed module name or
                // version is not seen while the process keeps running.
                var result = ResultCache.ContainsKey(nameof(OnOverrideGetHostV1Version))
                    ? ResultCache[nameof(OnOverrideGetHostV1Version)]
                    : null;
                if (string.IsNullOrEmpty(result))
                {
                    result = JsonFactory.GetInstance().CreateJsonObject().Put(KeyMessageRequestStatusCode, 200)
                        .Put(KeyGetHostV1HostId, WebUserAgent.GetModuleInstanceName())
                        .Put(KeyGetHostV1HostVersion, WebUserAgent.GetModuleVersion()).ToString();
                    ResultCache[nameof(OnOverrideGetHostV1Version)] = result;
                }
                messageRequest.Channel.Input = result;
            }

            protected virtual void OnOverrideGetUserV1List(LocalControl.MessageRequest messageRequest)
            {
                var array = JsonFactory.GetInstance().CreateJsonArray();
                // Every known account id is mapped to its public id. Ids for which GetAccount
                // returns null are skipped.
                var accountIdList = AccountManager.GetInstance().GetAccountIds();
                foreach (var accountId in accountIdList)
                {
                    var account = AccountManager.GetInstance().GetAccount(accountId);
                    if (account == null)
                    {
                        continue;
                    }
                    // A cached public id skips the profile lookup. A blank cached value falls
                    // through to a fresh lookup.
                    if (ResultCache.ContainsKey(accountId))
                    {
                        var publicAccountId = ResultCache[accountId];
                        if (!string.IsNullOrWhiteSpace(publicAccountId))
                        {
                            array.Append(publicAccountId);
                            continue;
                        }
                    }
                    var serviceManagerFactory = ServiceManagerFactory.GetInstance(account);
                    var profileManager = serviceManagerFactory.GetServiceManager<AccountProfileManagerV2>();
                    var publicAccountIdInfo = profileManager?.GetPublicId();
                    var publicAccountIdString = publicAccountIdInfo?.PublicId;
                    // Only a non-blank public id is cached and added to the array. An account
                    // whose profile manager or public id is missing is therefore left out of this
                    // reply and looked up again on the next request.
                    if (!string.IsNullOrWhiteSpace(publicAccountIdString))
                    {
                        ResultCache[accountId] = publicAccountIdString;
                        array.Append(publicAccountIdString);
                    }
                }
                messageRequest.Channel.Input = JsonFactory.GetInstance().CreateJsonObject()
                    .Put(KeyMessageRequestStatusCode, 200).Put(KeyGetUserV1UserList, array)
                    .ToString();
            }

            protected virtual void OnOverrideGetUserV1UserAccessToken(LocalControl.MessageRequest messageRequest)
            {
                // One 404 reply, carrying its own message rather than the enum name, serves all
                // three failure paths: no id in the header, no accounts, and no matching account.
                var notFoundResult = JsonFactory.GetInstance().CreateJsonObject()
                    .Put(KeyMessageRequestStatusCode, 404)
                    .Put(KeyMessageRequestErrorMessage, "Can not find token for this user").ToString();
                var publicAccountIdParsed = messageRequest.Header[KeyMessageRequestPublicAccountId];
                if (string.IsNullOrWhiteSpace(publicAccountIdParsed))
                {
                    Logger.GetInstance(typeof(DefaultProvider))
                        .Warn("Can not find public account id", nameof(OnOverrideGetUserV1UserAccessToken));
                    messageRequest.Channel.Input = notFoundResult;
                    return;
                }
                var accountIdList = AccountManager.GetInstance().GetAccountIds();
                // With no accounts there is nothing to match, so 404 is sent before any profile
                // lookup.
                if (accountIdList.Count <= 0)
                {
                    Logger.GetInstance(typeof(DefaultProvider))
                        .Warn("Can not find user with public account id: " + publicAccountIdParsed,
                            nameof(OnOverrideGetUserV1UserAccessToken));
                    messageRequest.Channel.Input = notFoundResult;
                    return;
                }
                var accessToken = string.Empty;
                var expiryTimeInSec = 0L;
                var remainingTimeInSec = 0L;
                // Every account's public id is looked up afresh here, without ResultCache. The
                // loop does not stop at a match, so if several accounts report the same public id,
                // the last one's token and times are kept.
                foreach (var accountId in accountIdList)
                {
                    var account = AccountManager.GetInstance().GetAccount(accountId);
                    if (account == null)
                    {
                        continue;
                    }
                    var serviceManagerFactory = ServiceManagerFactory.GetInstance(account);
                    var profileManager = serviceManagerFactory.GetServiceManager<AccountProfileManagerV2>();
                    var publicAccountIdInfo = profileManager?.GetPublicId();
                    var publicAccountIdString = publicAccountIdInfo?.PublicId;
                    if (!string.IsNullOrWhiteSpace(publicAccountIdString) &&
                        publicAccountIdString.Equals(publicAccountIdParsed))
                    {
                        accessToken = account.GetAccessToken();
                        // Milliseconds become seconds by integer division, applied to expiry and
                        // to now separately. Expiry at 5,000,000 ms and now at 4,400,000 ms give
                        // an expiry of 5,000 s and a remaining time of 600 s.
                        expiryTimeInSec = account.GetTokenExpiryTimeUtcInMilli() / 1000;
                        remainingTimeInSec = expiryTimeInSec - Braribex.Vita.Core.Util.Convert.ToTimestampInMilli(DateTime.UtcNow) / 1000;
                    }
                }
                // A matched account whose GetAccessToken is blank is treated the same as no match.
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    Logger.GetInstance(typeof(DefaultProvider))
                        .Warn("Can not find matched user", nameof(OnOverrideGetUserV1UserAccessToken));
                    messageRequest.Channel.Input = notFoundResult;
                    return;
                }
                messageRequest.Channel.Input = JsonFactory.GetInstance().CreateJsonObject()
                    .Put(KeyMessageRequestStatusCode, 200).Put(KeyGetUserV1UserAccessToken, accessToken)
                    .Put(KeyGetUserV1UserAccessTokenExpiryTimeInSec, expiryTimeInSec)
                    .Put(KeyGetUserV1UserAccessTokenRemainingTimeInSec, remainingTimeInSec).ToString();
            }

            protected virtual bool OnOverrideIsPrivilegeClient(FilePropertiesInfo filePropertiesInfo)
            {
                // A null or unverified file properties record is never a privilege client. A
                // verified one qualifies only if its subject name is non-blank and present in
                // BuiltinSubjectNames.
                if (filePropertiesInfo == null || !filePropertiesInfo.Verified)
                {
                    return false;
                }
                var subjectName = filePropertiesInfo.SubjectName;
                return !string.IsNullOrWhiteSpace(subjectName) && BuiltinSubjectNames.Contains(subjectName);
            }

            protected virtual void OnOverrideNotFound(LocalControl.MessageRequest messageRequest)
            {
                // Sent for any resource that matches none of the three routes, whatever its verb.
                messageRequest.Channel.Input = JsonFactory.GetInstance().CreateJsonObject()
                    .Put(KeyMessageRequestStatusCode, 404)
                    .Put(KeyMessageRequestErrorMessage, HttpStatusCode.NotFound.ToString()).ToString();
            }

            protected override bool OnStart()
            {
                return _ipcChannelProvider.Start();
            }

            protected override bool OnStop()
            {
                Logger.GetInstance(typeof(DefaultProvider)).Info("DefaultProvider.OnStop()",
                    nameof(OnStop));
                return _ipcChannelProvider.Stop();
            }
        }
    }
}
