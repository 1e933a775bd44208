/*
 * Runs an OAuth2 authorization-code flow for a desktop process, then refreshes and checks the
 * tokens it obtained. The factory builds an OAuth2Config from configuration keys (with
 * FeatureFactory defaults), from client settings held in static properties, and from a loopback
 * redirect URI on a random free port. It hands that config to a new DefaultOAuth2Client through
 * Initialize. To authorize, the client starts an HttpListener on the redirect URI, opens the
 * browser at the authorization URL, waits for a request carrying a code, and posts that code to
 * the access-token endpoint. Refresh and verify have blocking and async forms that turn HTTP
 * outcomes into status values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Diagnostics;
using Convert = Braribex.Vita.Core.Util.Convert;
using FeatureFactory = Braribex.Tellemex.Platform.Util.FeatureFactory;

namespace Braribex.Tellemex.Platform.Auth
{
    /// <summary>
    /// Supplies the config and client for the OAuth2Factory base. Each OnGetConfig call probes for
    /// a port again, so the redirect URI is chosen per config rather than once per process.
    /// </summary>
    internal class DefaultOAuth2Factory : OAuth2Factory
    {
        /// <summary>
        /// Forwards to the nested client's static list. A value set here is process-wide and is
        /// picked up by every config built afterwards, not only by this factory instance.
        /// </summary>
        public static List<string> ClientAccessTokenScope
        {
            // Reads and writes go straight through to DefaultOAuth2Client, so the factory and the
            // client never hold separate copies of these settings.
            get => DefaultOAuth2Client.AccessTokenScope;
            set => DefaultOAuth2Client.AccessTokenScope = value;
        }

        /// <summary>
        /// The text written back to the browser for every listener request except a favicon
        /// request. It is what the user sees after the redirect lands on the local port.
        /// </summary>
        public static string ClientAuthorizationSuccessMessage
        {
            get => DefaultOAuth2Client.AuthorizationSuccessMessage;
            set => DefaultOAuth2Client.AuthorizationSuccessMessage = value;
        }

        /// <summary>
        /// Copied into each new config as ClientId. It is sent in the code-exchange form and
        /// escaped into the legacy authorization URL.
        /// </summary>
        public static string ClientId
        {
            get => DefaultOAuth2Client.Id;
            set => DefaultOAuth2Client.Id = value;
        }

        /// <summary>
        /// Copied into each new config as ClientSecret. It appears only in the code-exchange form,
        /// never in a browser URL or in the refresh form.
        /// </summary>
        public static string ClientSecret
        {
            get => DefaultOAuth2Client.Secret;
            set => DefaultOAuth2Client.Secret = value;
        }
        
        /// <summary>
        /// The configuration key wins over the FeatureFactory default. The Uri constructor throws a
        /// UriFormatException when the chosen string is not an absolute URI, and that exception
        /// escapes OnGetConfig.
        /// </summary>
        private static Uri GetAccessTokenUri()
        {
            return new Uri(Config.GetInstance().Get("BraribexTellemexPlatformAuthAccessTokenUri", FeatureFactory.Internal.AuthAccessTokenUri));
        }
        
        /// <summary>
        /// Primary authorization endpoint. OnGetConfigAuthorizationUri returns it unless a subclass
        /// overrides that hook.
        /// </summary>
        private static Uri GetAuthorizationUri()
        {
            return new Uri(Config.GetInstance().Get("BraribexTellemexPlatformAuthAuthorizationUri", FeatureFactory.Internal.AuthAuthorizationUri));
        }

        /// <summary>
        /// The legacy endpoint is only opened when the availability check on the primary
        /// authorization URL fails.
        /// </summary>
        private static Uri GetLegacyAuthorizationUri()
        {
            return new Uri(Config.GetInstance().Get("BraribexTellemexPlatformAuthLegacyAuthorizationUri",
                FeatureFactory.Internal.AuthLegacyAuthorizationUri));
        }

        /// <summary>
        /// Refresh requests post to the same endpoint as the authorization-code exchange; only the
        /// form fields differ.
        /// </summary>
        private static Uri GetRefreshTokenUri()
        {
            return GetAccessTokenUri();
        }

        private static Uri GetRedirectUri()
        {
            var port = LocalPortManager.GetRandomUnusedPort();
            // A negative port means none was found. The resulting null RedirectUri later makes
            // GetRunningHttpListener return null, and authorization then reports
            // UnsupportedAuthorizationCodeHandler.
            if (port < 0)
            {
                return null;
            }

            return new Uri(string.Format("http://localhost:{0}/", port));
        }
        
        /// <summary>
        /// Endpoint the verify calls query with the access token in an AuthKey header.
        /// </summary>
        private static Uri GetTokenInfoUri()
        {
            return new Uri(Config.GetInstance().Get(
                "BraribexTellemexPlatformAuthTokenInfoUriV2",
                FeatureFactory.Internal.AuthTokenInfoUriV2));
        }

        /// <summary>
        /// Override point for the authorization URI placed into the config. The base version reads
        /// the configuration key through GetAuthorizationUri.
        /// </summary>
        protected virtual Uri OnGetConfigAuthorizationUri()
        {
            return GetAuthorizationUri();
        }

        /// <summary>
        /// Each call creates a fresh client. Initialize stores the config through OnInitialize,
        /// which returns the same instance, so the client is ready as soon as it is returned.
        /// </summary>
        protected override OAuth2Client OnGetClient(OAuth2Config config)
        {
            return new DefaultOAuth2Client().Initialize(config);
        }

        /// <summary>
        /// The redirect URI is fetched first so it can be logged. A null value (no free port) logs
        /// as an empty string after the prefix and is still placed into the config.
        /// </summary>
        protected override OAuth2Config OnGetConfig()
        {
            var redirectUri = GetRedirectUri();
            Logger.GetInstance(typeof(DefaultOAuth2Factory)).Info("GetRedirectUri(): " + redirectUri, "OnGetConfig");
            return new OAuth2Config
            {
                AccessTokenScope = ClientAccessTokenScope,
                AccessTokenUri = GetAccessTokenUri(),
                AuthorizationUri = OnGetConfigAuthorizationUri(),
                LegacyAuthorizationUri = GetLegacyAuthorizationUri(),
                ClientId = ClientId,
                ClientSecret = ClientSecret,
                RedirectUri = redirectUri,
                RefreshTokenUri = GetRefreshTokenUri(),
                TokenInfoUri = GetTokenInfoUri()
            };
        }
        
        /// <summary>
        /// Holds one OAuth2Config and the last token obtained. Authorization, refresh and
        /// verification each have a blocking and an async version with the same status rules.
        /// Static helpers do the HTTP work; instance methods add the listener coordination and
        /// update _tokenInfo.
        /// </summary>
        public class DefaultOAuth2Client : OAuth2Client
        {
            /// <summary>
            /// Joined with single spaces wherever a scope string is sent. The default list becomes
            /// "birthday email issuetoken payment.security.write profile.write" in the refresh
            /// form, and is percent-escaped in the legacy authorization URL.
            /// </summary>
            public static List<string> AccessTokenScope { get; set; } = new List<string>
            {
                "birthday",
                "email",
                "issuetoken",
                "payment.security.write",
                "profile.write"
            };
            
            /// <summary>
            /// Encoded as UTF-8 when each listener response is written, so a change takes effect
            /// for the next request handled.
            /// </summary>
            public static string AuthorizationSuccessMessage { get; set; } = "Authorization Success!";

            /// <summary>
            /// Read by the factory's ClientId property when a config is built; the client itself
            /// only sees the value through its config.
            /// </summary>
            public static string Id { get; set; } = "YOUR_CLIENT_ID";

            /// <summary>
            /// Read by the factory's ClientSecret property when a config is built; the client
            /// itself only sees the value through its config.
            /// </summary>
            public static string Secret { get; set; } = "YOUR_CLIENT_SECRET";
            
            /// <summary>
            /// Base64 text decoded with Convert.FromBase64String and sent as the response body when
            /// the browser requests /favicon.ico on the local listener.
            /// </summary>
            private const string EncodedFavIcon = "AAABAAEAEBAAAAEAIABoBAAAFgAAACgAAAAQAAAAIAAAAAEAIAAAAAAAQAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAL9/AAThsQBV4bEAo+GxANXisQDt4rEA/eOzAP/hsQDz4bEA3+GxALXgsgBt368AEAAAAAAAAAAAAAAAAOKuACzgsQDU4LEAseGwAGjgsABa4bEAZeCyAG3hsABo4K8AQ+CwAEHgsgB04bIAxOKyAO7gsQBLAAAAANyuABbhsQDQ37EASOGwAJnhsQDx4bIA9eKxAI3esQAuAAAAAAAAAAAAAAAAAAAAAAAAAADfsgA/4bEA3eCuACnisgB64bEAX+CxAObjswD/4rEA0+KvACMAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOGuADzgsgCO4bEAq+CwAFvjswD/4bEA+uCyACEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA4bEAneGxAKLgsQBc47MA/+KyAKYAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAv38ABOGyAJvgsQBs4LEAbOKyAP7gsABrAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAOKwAD3gsQBs4q8AI+CyALrhsQC74rIAYAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAADisQCW3LEAJAAAAADhsQDJ4bEAb+KxAHIAAAAAAAAAAAAAAAAAAAAA4rAANOCxAHzhsQCa25IABwAAAADfrwAQ4bEAvgAAAAAAAAAA4bAAXuGxAKPisgB6AAAAAAAAAAAAAAAAf38AAt+yAGoAAAAA4bIAcd+yAEkAAAAA4bIAgeGwAF4AAAAAAAAAAL9/AAThsgDW4LEAXAAAAAAAAAAAAAAAANGiAAvhsQB/AAAAAeGxAKfdsgA14q8AI+GxAM+/fwAEAAAAAAAAAAAAAAAA4bAAROGxANXRogALAAAAAAAAAAAAAAAA4LEAhuGxANDhsQCAzJkABeKxAMLhsABEAAAAAAAAAAAAAAAAAAAAAAAAAADhsgCS4bEAq6qqAAMAAAAAAAAAAAAAAAAAAAAAAAAAAeGyAJvhsgCSAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAzJkABeGxALvisQCu26QADgAAAAAAAAAAzJkACuGxAKPhsQC7zJkABQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAADMmQAK4LIAuuGyAOzhsgCY4LEAl+GyAOjgsgC6zJkACgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAKqqAAPfsgBZ4rEAnuKxAJ7fsgBZqqoAAwAAAAAAAAAAAAAAAAAAAAAAAAAAwAMAAIABAAAA+AAAA/wAAAf+AAAP/AAAD/wAAA/8AACPCQAAjkkAAI4BAADHAwAA48cAAOGHAADwDwAA+B8AAA==";

            /// <summary>
            /// Written by OnHandleHttpListenerRequest on pool threads and read by the listening
            /// loop once it exits. It is reset to null at the start of each listen, so a code from
            /// an earlier authorization is never returned.
            /// </summary>
            private string _authorizationCode;

            /// <summary>
            /// Set only by OnInitialize. Every server call reads endpoints and credentials from it;
            /// while it is null, authorization reports UnsupportedAuthorizationCodeHandler and
            /// verification returns a default result.
            /// </summary>
            private OAuth2Config _config;

            /// <summary>
            /// Set by CloseHttpListener to wake the ping task out of WaitAny. Being auto-reset, one
            /// Set releases a single wait and then the event is clear again for the next
            /// authorization.
            /// </summary>
            private readonly System.Threading.AutoResetEvent _httpListenerCloseEvent = new System.Threading.AutoResetEvent(false);

            /// <summary>
            /// Set in the ping task's finally block. CloseHttpListener waits on it so the listener
            /// is not closed while the ping task might still be sending its request.
            /// </summary>
            private readonly System.Threading.AutoResetEvent _httpListenerPingStoppedEvent = new System.Threading.AutoResetEvent(false);

            /// <summary>
            /// Condition of the listening loop. It is set true before listening starts and set
            /// false by the request handler once a code has been stored.
            /// </summary>
            private bool _shouldKeepListening;

            /// <summary>
            /// True from the moment a ping task is started until CloseHttpListener consumes it. It
            /// tells CloseHttpListener whether there is a task that will ever set
            /// _httpListenerPingStoppedEvent.
            /// </summary>
            private bool _isPinging;

            /// <summary>
            /// Token from the last successful authorization or from the last refresh, returned by
            /// OnGetToken. Verification never changes it.
            /// </summary>
            private OAuth2TokenInfo _tokenInfo;

            /// <summary>
            /// Probes a URL with a GET and reports false only for a blank URL, a null request from
            /// the factory, or an HTTP 404. Any other response or failure, such as a 500 or a
            /// timeout, still counts as available.
            /// </summary>
            private static async System.Threading.Tasks.Task<bool> CheckUrlAvailableAsync(string url)
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return false;
                }

                var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(new Uri(url));
                if (httpWebRequest == null)
                {
                    return false;
                }

                httpWebRequest.Method = "GET";

                try
                {
                    // The response body is discarded; the probe only needs to know whether the
                    // request succeeded or how it failed.
                    using (var webResponse = await httpWebRequest.GetResponseAsync().ConfigureAwait(false))
                    {
                    }
                }
                catch (System.Net.WebException webException)
                {
                    // Only a protocol error can carry an HTTP status, so connection-level failures
                    // skip this branch and end up returning true.
                    if (webException.Status == System.Net.WebExceptionStatus.ProtocolError)
                    {
                        using (var errorHttpWebResponse = webException.Response as System.Net.HttpWebResponse)
                        {
                            if (errorHttpWebResponse != null && errorHttpWebResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not access url: \"" + url + "\" in async", "CheckUrlAvailableAsync");
                                return false;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                // Reached after a successful response and after every failure that was not a 404.
                return true;
            }
            
            /// <summary>
            /// Starts the cancellation ping task, then loops on GetContextAsync and hands each
            /// request to OnHandleHttpListenerRequest on the thread pool. It returns whatever code
            /// the handler stored, which is null when the loop ended through cancellation.
            /// </summary>
            private async System.Threading.Tasks.Task<string> GetAuthorizationCodeFromHttpListenerAsync(System.Net.HttpListener httpListener, System.Threading.CancellationToken cancellationToken)
            {
                if (httpListener == null)
                {
                    return null;
                }

                // The ping task must exist before the loop blocks. On cancellation it is the only
                // thing that sends a request to the listener, which makes the pending
                // GetContextAsync return so the loop can see the token.
                PingHttpListenerInThreadPool(httpListener, cancellationToken);

                // Both fields are reset on every call because the same client can authorize more
                // than once.
                _shouldKeepListening = true;
                _authorizationCode = null;

                // The condition is only rechecked after a request arrives. After the handler
                // clears the flag, its delayed request to the listener is what lets the loop
                // leave.
                while (_shouldKeepListening && !cancellationToken.IsCancellationRequested)
                {
                    var waitCallback = new System.Threading.WaitCallback(OnHandleHttpListenerRequest);
                    // Waits for the next browser or internal request. The handler runs on a pool
                    // thread so the loop can go straight back to waiting; it does not wait for the
                    // handler to finish.
                    var httpListenerContext = await httpListener.GetContextAsync().ConfigureAwait(false);
                    System.Threading.ThreadPool.QueueUserWorkItem(waitCallback, httpListenerContext);
                }

                return _authorizationCode;
            }
            
            /// <summary>
            /// Exchanges an authorization code for a token by posting a form to AccessTokenUri. It
            /// returns null on bad input, a missing request or a missing response stream, and
            /// otherwise whatever ParseToken makes of the body.
            /// </summary>
            private static async System.Threading.Tasks.Task<OAuth2TokenInfo> GetTokenFromServerWithAuthorizationCodeAsync(OAuth2Config config, string authorizationCode)
            {
                if (config == null || string.IsNullOrWhiteSpace(authorizationCode))
                {
                    return null;
                }
                
                // When called from OnAuthorizeAsync, RedirectUri is non-null here, because a null
                // redirect URI makes the listener null and authorization returns before any
                // exchange.
                var queryParams = new Dictionary<string, string>
                {
                    {Key.ClientId.GetDescription(), config.ClientId},
                    {Key.ClientSecret.GetDescription(), config.ClientSecret},
                    {Key.Code.GetDescription(), authorizationCode},
                    {Key.GrantType.GetDescription(), GrantType.AuthorizationCode.GetDescription()},
                    {Key.RedirectionUrl.GetDescription(), config.RedirectUri.ToString()}
                };

                var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(config.AccessTokenUri);
                if (httpWebRequest == null)
                {
                    return null;
                }

                httpWebRequest.Method = "POST";

                // ContentLength must be set before GetRequestStreamAsync is called, since
                // HttpWebRequest will not accept a length change after the request stream has been
                // obtained.
                var requestBodyInBytes = System.Text.Encoding.UTF8.GetBytes(GetEncodedUriQueryParameters(queryParams));
                httpWebRequest.ContentLength = requestBodyInBytes.Length;
                
                // Stays empty if any step below throws, so ParseToken then receives an empty
                // string.
                var content = string.Empty;

                try
                {
                    using (var inputStream = await httpWebRequest.GetRequestStreamAsync().ConfigureAwait(false))
                    {
                        await inputStream.WriteAsync(requestBodyInBytes, 0, requestBodyInBytes.Length).ConfigureAwait(false);
                    }

                    using (var httpWebResponse = await httpWebRequest.GetResponseAsync().ConfigureAwait(false))
                    {
                        // A null response or stream ends the exchange with null instead of
                        // throwing.
                        using (var responseStream = httpWebResponse?.GetResponseStream())
                        {
                            if (responseStream == null)
                            {
                                return null;
                            }

                            using (var sr = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8))
                            {
                                content = await sr.ReadToEndAsync().ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // All failures are logged and swallowed. The method then falls through to
                    // parsing whatever content was read, which is empty when the request itself
                    // failed.
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not get access token response in async: " + e, "GetTokenFromServerWithAuthorizationCodeAsync");
                }

                // A parsed error response still yields an info object, with the server error in
                // its Error field, so a non-null result alone does not prove a usable access
                // token.
                return ParseToken(content);
            }

            /// <summary>
            /// Posts a refresh-token grant to RefreshTokenUri and maps the outcome to a
            /// RefreshTokenStatus. The token is always parsed from the body, which is empty on
            /// failure.
            /// </summary>
            private static async System.Threading.Tasks.Task<RefreshTokenResult> GetTokenFromServerWithRefreshTokenStringAsync(OAuth2Config config, string refreshTokenString)
            {
                if (config == null || string.IsNullOrWhiteSpace(refreshTokenString))
                {
                    // Null config or a blank token gives a result with default fields, without any
                    // network call.
                    return new RefreshTokenResult();
                }

                var scopeString = string.Empty;
                // A null scope list leaves an empty string, and GetEncodedUriQueryParameters skips
                // pairs whose value is empty.
                if (config.AccessTokenScope != null)
                {
                    scopeString = string.Join(" ", config.AccessTokenScope.ToArray());
                }

                // The refresh form carries no client id or secret, unlike the code exchange.
                var queryParams = new Dictionary<string, string>
                {
                    {Key.GrantType.GetDescription(), GrantType.RefreshToken.GetDescription()},
                    {Key.RefreshToken.GetDescription(), refreshTokenString},
                    {Key.Scope.GetDescription(), scopeString}
                };

                var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(config.RefreshTokenUri);
                if (httpWebRequest == null)
                {
                    return new RefreshTokenResult
                    {
                        Status = RefreshTokenStatus.NetworkError
                    };
                }

                httpWebRequest.Method = "POST";

                var requestBodyInBytes = System.Text.Encoding.UTF8.GetBytes(GetEncodedUriQueryParameters(queryParams));
                httpWebRequest.ContentLength = requestBodyInBytes.Length;

                var content = string.Empty;
                // Status starts as Unknown and moves to Ok, InvalidOldRefreshToken or
                // NetworkError. Failures that match none of the checks below keep Unknown.
                var status = RefreshTokenStatus.Unknown;
                
                try
                {
                    using (var inputStream = await httpWebRequest.GetRequestStreamAsync().ConfigureAwait(false))
                    {
                        await inputStream.WriteAsync(requestBodyInBytes, 0, requestBodyInBytes.Length).ConfigureAwait(false);
                    }

                    using (var httpWebResponse = await httpWebRequest.GetResponseAsync().ConfigureAwait(false))
                    {
                        // A null response is reported as a network error rather than as Unknown.
                        if (httpWebResponse == null)
                        {
                            return new RefreshTokenResult
                            {
                                Status = RefreshTokenStatus.NetworkError,
                                Token = null
                            };
                        }

                        using (var responseStream = httpWebResponse.GetResponseStream())
                        {
                            if (responseStream == null)
                            {
                                return new RefreshTokenResult
                                {
                                    Status = RefreshTokenStatus.NetworkError
                                };
                            }

                            using (var sr = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8))
                            {
                                content = await sr.ReadToEndAsync().ConfigureAwait(false);
                            }
                        }
                    }

                    // Set only after the whole body has been read; any exception before this
                    // leaves the earlier value.
                    status = RefreshTokenStatus.Ok;
                }
                catch (System.Net.WebException webException)
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not get refresh token response in async: " + webException, "GetTokenFromServerWithRefreshTokenStringAsync");
                    // Only HTTP 400 is read as a rejected refresh token. For example, a 401 or a
                    // 500 leaves the status at Unknown.
                    if (webException.Status == System.Net.WebExceptionStatus.ProtocolError)
                    {
                        using (var errorHttpWebResponse = webException.Response as System.Net.HttpWebResponse)
                        {
                            if (errorHttpWebResponse != null && errorHttpWebResponse.StatusCode == System.Net.HttpStatusCode.BadRequest)
                            {
                                status = RefreshTokenStatus.InvalidOldRefreshToken;
                            }
                        }
                    }

                    // A DNS failure is the only non-protocol WebException mapped to NetworkError;
                    // a timeout or a refused connection stays Unknown.
                    if (webException.Status == System.Net.WebExceptionStatus.NameResolutionFailure)
                    {
                        status = RefreshTokenStatus.NetworkError;
                    }
                }
                catch (Exception e)
                {
                    // Exceptions that are not WebExceptions count as network errors.
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not get refresh token response in async: " + e, "GetTokenFromServerWithRefreshTokenStringAsync");
                    status = RefreshTokenStatus.NetworkError;
                }

                // The token is parsed even after a failure. Callers should check Status before
                // using Token.
                return new RefreshTokenResult
                {
                    Status = status,
                    Token = ParseToken(content)
                };
            }

            /// <summary>
            /// Tries the steps in a fixed order: start the listener, build and probe the
            /// authorization URL (falling back to the legacy one), launch the browser, wait for a
            /// code, and exchange it for a token. Each failing step returns its own
            /// AuthorizeStatus, and the finally block closes the listener on every path.
            /// </summary>
            protected override async System.Threading.Tasks.Task<AuthorizeResult> OnAuthorizeAsync(
                System.Threading.CancellationToken cancellationToken)
            {
                // The listener is started before the browser opens, so the redirect port is
                // already bound when the authorization page sends the browser back.
                var httpListener = GetRunningHttpListener(_config?.RedirectUri);
                if (httpListener == null)
                {
                    return new AuthorizeResult
                    {
                        Status = AuthorizeStatus.UnsupportedAuthorizationCodeHandler
                    };
                }

                try
                {
                    var urlString = GetFullAuthorizationUrl(_config);
                    // The probe sends a real GET to the full authorization URL. Only a blank URL,
                    // a null request or a 404 switches to the legacy URL.
                    if (!await CheckUrlAvailableAsync(urlString).ConfigureAwait(false))
                    {
                        urlString = GetFullLegacyAuthorizationUrl(_config);
                    }
                    
                    // Both URL builders return null when the config or their endpoint URI is null;
                    // that is the case caught here.
                    if (string.IsNullOrWhiteSpace(urlString))
                    {
                        return new AuthorizeResult
                        {
                            Status = AuthorizeStatus.InvalidAuthorizationUri
                        };
                    }
                    // Goes through the virtual launcher so a subclass can replace the browser
                    // step; a false result stops the flow before any waiting.
                    if (!LaunchUserAgentToAuthorize(new Uri(urlString)))
                    {
                        return new AuthorizeResult
                        {
                            Status = AuthorizeStatus.UnsupportedUserAgent
                        };
                    }

                    var authorizationCode = await GetAuthorizationCodeFromHttpListenerAsync(httpListener, cancellationToken).ConfigureAwait(false);
                    // Cancellation is checked before the code. A cancel that arrives just after a
                    // code was read is still reported as CancelledAuthorization.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return new AuthorizeResult
                        {
                            Status = AuthorizeStatus.CancelledAuthorization
                        };
                    }

                    // A blank code means the loop ended without a request carrying one.
                    if (string.IsNullOrWhiteSpace(authorizationCode))
                    {
                        return new AuthorizeResult
                        {
                            Status = AuthorizeStatus.InvalidAuthorizationCode
                        };
                    }
                    
                    // Stored on the field before the null check so OnGetToken reflects this
                    // attempt; a failed exchange leaves null there.
                    _tokenInfo = await GetTokenFromServerWithAuthorizationCodeAsync(_config, authorizationCode).ConfigureAwait(false);
                    if (_tokenInfo == null)
                    {
                        return new AuthorizeResult
                        {
                            Status = AuthorizeStatus.InvalidToken
                        };
                    }

                    return new AuthorizeResult
                    {
                        Status = AuthorizeStatus.Ok,
                        Token = _tokenInfo
                    };
                }
                finally
                {
                    // Closing is scheduled in the background, so this returns without waiting for
                    // the ping task or the close delay.
                    CloseHttpListener(httpListener);
                }
            }

            /// <summary>
            /// A blank refresh token is rejected with InvalidOldRefreshToken and no network call.
            /// </summary>
            protected override async System.Threading.Tasks.Task<RefreshTokenResult>
                OnRefreshTokenAsync(string refreshTokenString)
            {
                if (string.IsNullOrWhiteSpace(refreshTokenString))
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Refresh token string is invalid in async", "OnRefreshTokenAsync");
                    return new RefreshTokenResult
                    {
                        Status = RefreshTokenStatus.InvalidOldRefreshToken
                    };
                }

                // After the call, _tokenInfo takes the result's token, which can be null or
                // error-only when the refresh failed, and OnGetToken then returns that value.
                var result = await GetTokenFromServerWithRefreshTokenStringAsync(_config, refreshTokenString).ConfigureAwait(false);
                _tokenInfo = result?.Token;
                return result;
            }

            /// <summary>
            /// Verification uses the stored config and leaves _tokenInfo unchanged.
            /// </summary>
            protected override System.Threading.Tasks.Task<VerifyTokenResult>
                OnVerifyTokenAsync(string accessTokenString)
            {
                return VerifyTokenFromServerWithAccessTokenStringAsync(_config, accessTokenString);
            }
            
            /// <summary>
            /// Sends the access token to TokenInfoUri and maps the reply to a VerifyTokenStatus.
            /// The status starts at Unknown and becomes Ok, InvalidToken, a code-specific status,
            /// ServerError or NetworkError. The token info is parsed from whatever body was read.
            /// </summary>
            private static async System.Threading.Tasks.Task<VerifyTokenResult> VerifyTokenFromServerWithAccessTokenStringAsync(OAuth2Config config, string accessTokenString)
            {
                if (config == null)
                {
                    // Null config gives a result with default fields and no request.
                    return new VerifyTokenResult();
                }

                if (string.IsNullOrWhiteSpace(accessTokenString))
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Access token string is invalid", "VerifyTokenFromServerWithAccessTokenStringAsync");
                    return new VerifyTokenResult
                    {
                        Status = VerifyTokenStatus.InvalidToken
                    };
                }

                var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(config.TokenInfoUri);
                if (httpWebRequest == null)
                {
                    return new VerifyTokenResult
                    {
                        Status = VerifyTokenStatus.NetworkError
                    };
                }

                httpWebRequest.Method = "GET";
                // The token travels in an AuthKey header, not in the Authorization header.
                httpWebRequest.Headers["AuthKey"] = accessTokenString;

                var content = string.Empty;
                var status = VerifyTokenStatus.Unknown;
                try
                {
                    using (var httpWebResponse = await httpWebRequest.GetResponseAsync().ConfigureAwait(false))
                    {
                        if (httpWebResponse == null)
                        {
                            return new VerifyTokenResult
                            {
                                Status = VerifyTokenStatus.NetworkError
                            };
                        }

                        using (var responseStream = httpWebResponse.GetResponseStream())
                        {
                            if (responseStream == null)
                            {
                                return new VerifyTokenResult
                                {
                                    Status = VerifyTokenStatus.NetworkError
                                };
                            }

                            using (var sr = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8))
                            {
                                content = await sr.ReadToEndAsync().ConfigureAwait(false);
                            }
                        }
                    }

                    status = VerifyTokenStatus.Ok;
                }
                catch (System.Net.WebException webException)
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not get verify token response in async: " + webException, "VerifyTokenFromServerWithAccessTokenStringAsync");
                    
                    if (webException.Status == System.Net.WebExceptionStatus.ProtocolError)
                    {
                        using (var errorHttpWebResponse = webException.Response as System.Net.HttpWebResponse)
                        {
                            // For a 400, the error body is read so ParseVerifyTokenError can pick
                            // a specific status from its code. An empty body falls back to
                            // InvalidToken. For example, a body with code 4003010 gives
                            // ExpiredToken.
                            if (errorHttpWebResponse?.StatusCode == System.Net.HttpStatusCode.BadRequest)
                            {
                                using (var responseStream = errorHttpWebResponse.GetResponseStream())
                                {
                                    if (responseStream != null)
                                    {
                                        using (var sr = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8))
                                        {
                                            content = await sr.ReadToEndAsync().ConfigureAwait(false);
                                        }
                                    }
                                }

                                if (string.IsNullOrWhiteSpace(content))
                                {
                                    status = VerifyTokenStatus.InvalidToken;
                                }
                                else
                                {
                                    status = ParseVerifyTokenError(content);
                                }
                            }
                            else if (errorHttpWebResponse?.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            {
                                // A 500 maps to ServerError; other protocol errors such as 401
                                // keep Unknown.
                                status = VerifyTokenStatus.ServerError;
                            }
                        }
                    }

                    // Like refresh, only a DNS failure among non-protocol WebExceptions becomes
                    // NetworkError.
                    if (webException.Status == System.Net.WebExceptionStatus.NameResolutionFailure)
                    {
                        status = VerifyTokenStatus.NetworkError;
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not get verify token response in async: " + e, "VerifyTokenFromServerWithAccessTokenStringAsync");
                    status = VerifyTokenStatus.NetworkError;
                }

                // After a 400, content holds the error body, so the returned info can carry error
                // fields.
                var info = ParseToken(content);
                if (info != null && string.IsNullOrWhiteSpace(info.AccessToken))
                {
                    // Fills in the token that was checked when the server reply does not echo it,
                    // so callers always get the token string back with the info.
                    info.AccessToken = accessTokenString;
                }
                
                return new VerifyTokenResult
                {
                    Status = status,
                    Token = info
                };
            }
            
            /// <summary>
            /// Starts a pool task that sleeps on WaitAny until the listener is closed or the token
            /// is cancelled. On cancellation it sends a GET to the listener's own prefix so a
            /// blocked GetContext call returns and the listening loop can exit.
            /// </summary>
            private void PingHttpListenerInThreadPool(System.Net.HttpListener httpListener,
                System.Threading.CancellationToken cancellationToken)
            {
                if (httpListener == null)
                {
                    return;
                }

                // Set before the task starts, so CloseHttpListener knows it must wait for
                // _httpListenerPingStoppedEvent.
                _isPinging = true;
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // Blocks a pool thread until CloseHttpListener sets the close event or the
                        // cancellation token fires, whichever happens first.
                        System.Threading.WaitHandle.WaitAny(new[]
                        {
                            _httpListenerCloseEvent,
                            cancellationToken.WaitHandle
                        });

                        // On a normal close nothing is sent; the task simply ends and signals.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            Logger.GetInstance(typeof(DefaultOAuth2Client)).Info("Try to cancel authorizing", "PingHttpListenerInThreadPool");

                            var pingUrl = httpListener.Prefixes.FirstOrDefault();
                            if (string.IsNullOrWhiteSpace(pingUrl))
                            {
                                Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not find URL for HttpListener", "PingHttpListenerInThreadPool");
                                return;
                            }

                            var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(new Uri(pingUrl));
                            // The handler answers this request with the success message, so the
                            // GET completes and the waiting loop wakes up and sees the
                            // cancellation.
                            using (httpWebRequest.GetResponse())
                            {
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Exception thrown", e, "PingHttpListenerInThreadPool");
                    }
                    finally
                    {
                        // Signalled on every exit, including the early return and exceptions, so
                        // CloseHttpListener's WaitOne cannot wait on a finished task.
                        _httpListenerPingStoppedEvent.Set();
                    }
                });
            }

            /// <summary>
            /// Blocking version of CheckUrlAvailableAsync with the same rule: false only for a
            /// blank URL, a null request or a 404.
            /// </summary>
            private static bool CheckUrlAvailable(string url)
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return false;
                }

                var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(new Uri(url));
                if (httpWebRequest == null)
                {
                    return false;
                }

                httpWebRequest.Method = "GET";

                try
                {
                    using (httpWebRequest.GetResponse())
                    {
                    }
                }
                catch (System.Net.WebException webException)
                {
                    if (webException.Status == System.Net.WebExceptionStatus.ProtocolError)
                    {
                        using (var errorHttpWebResponse = webException.Response as System.Net.HttpWebResponse)
                        {
                            // Any other status code, and every connection failure, falls through
                            // to the final true.
                            if (errorHttpWebResponse != null &&
                                errorHttpWebResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not access url: \"" + url + "\"", "CheckUrlAvailable");
                                return false;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // ignored
                }

                return true;
            }

            /// <summary>
            /// Shuts the listener down on a pool thread. If a ping task was started, it first wakes
            /// that task through the close event and waits for it to finish, then waits two seconds
            /// and closes the listener.
            /// </summary>
            private void CloseHttpListener(System.Net.HttpListener httpListener)
            {
                if (httpListener == null)
                {
                    return;
                }

                // Reads and clears the flag in one place, so the ping wait below happens once per
                // started ping task.
                var isPinging = _isPinging;
                _isPinging = false;
                System.Threading.Tasks.Task.Run(() =>
                {
                    // Without a ping task nothing would ever set _httpListenerPingStoppedEvent,
                    // and WaitOne would block that pool thread for good.
                    if (isPinging)
                    {
                        _httpListenerCloseEvent.Set();
                        _httpListenerPingStoppedEvent.WaitOne();
                    }
                    // Pauses before Close, which stops the listener and ends any request it is
                    // still serving.
                    System.Threading.Thread.Sleep(2000);
                    httpListener.Close();
                });
            }
            
            /// <summary>
            /// Blocking version of the listening loop. GetContext holds the calling thread until a
            /// request arrives, and each context is passed to OnHandleHttpListenerRequest on the
            /// thread pool.
            /// </summary>
            private string GetAuthorizationCodeFromHttpListener(System.Net.HttpListener httpListener, System.Threading.CancellationToken cancellationToken)
            {
                if (httpListener == null)
                {
                    return null;
                }

                // Same ordering reason as in the async loop: the ping task is what unblocks
                // GetContext when cancellation is requested.
                PingHttpListenerInThreadPool(httpListener, cancellationToken);

                _shouldKeepListening = true;
                _authorizationCode = null;

                while (_shouldKeepListening && !cancellationToken.IsCancellationRequested)
                {
                    // GetContext is evaluated before queuing, so the loop returns to the while
                    // check only after a request has arrived.
                    System.Threading.ThreadPool.QueueUserWorkItem(OnHandleHttpListenerRequest, httpListener.GetContext());
                }

                return _authorizationCode;
            }

            /// <summary>
            /// Builds an application/x-www-form-urlencoded body with WebUtility.UrlEncode, which
            /// turns a space into '+'. For example, grant type "refresh_token" with scope "email
            /// profile.write" encodes the scope as "email+profile.write". Pairs whose value is null
            /// or empty are skipped.
            /// </summary>
            private static string GetEncodedUriQueryParameters(Dictionary<string, string> queryParams)
            {
                var query = new System.Text.StringBuilder();
                var isFirst = true;
                foreach (var key in queryParams.Keys)
                {
                    if (!isFirst)
                    {
                        query.Append("&");
                    }

                    var value = queryParams[key];
                    // A null value would otherwise reach UrlEncode; such pairs are dropped
                    // instead.
                    if (string.IsNullOrEmpty(value)) continue;
                    
                    query.Append(System.Net.WebUtility.UrlEncode(key))
                        .Append("=")
                        .Append(System.Net.WebUtility.UrlEncode(value));
                    isFirst = false;
                }
                
                return query.ToString();
            }
            
            private static string GetFullAuthorizationUrl(OAuth2Config config)
            {
                if (config == null)
                {
                    return null;
                }

                if (config.AuthorizationUri == null)
                {
                    return null;
                }

                var redirectUriString = string.Empty;
                if (config.RedirectUri != null)
                {
                    // The trailing slash is removed before escaping, so the server receives the
                    // redirect without it even though the listener prefix keeps it.
                    redirectUriString = System.Uri.EscapeDataString(config.RedirectUri.ToString().TrimEnd('/'));
                }

                // With a null RedirectUri the parameter is sent empty, as "?redirection_url=".
                return $"{config.AuthorizationUri}?redirection_url={redirectUriString}";
            }
            
            /// <summary>
            /// Builds the legacy browser URL with response_type=code, client_id, scope and
            /// redirection_url. Each value is escaped with EscapeDataString, which turns a space
            /// into %20, so the default scopes become
            /// "birthday%20email%20issuetoken%20payment.security.write%20profile.write".
            /// </summary>
            private static string GetFullLegacyAuthorizationUrl(OAuth2Config config)
            {
                if (config == null)
                {
                    return null;
                }

                if (config.LegacyAuthorizationUri == null)
                {
                    return null;
                }

                var clientIdString = string.Empty;
                if (!string.IsNullOrWhiteSpace(config.ClientId))
                {
                    clientIdString = System.Uri.EscapeDataString(config.ClientId);
                }
                
                var scopeString = string.Empty;
                if (config.AccessTokenScope != null)
                {
                    scopeString = System.Uri.EscapeDataString(string.Join(" ", config.AccessTokenScope.ToArray()));
                }

                var redirectUriString = string.Empty;
                if (config.RedirectUri != null)
                {
                    redirectUriString = System.Uri.EscapeDataString(config.RedirectUri.ToString().TrimEnd('/'));
                }
                
                // Missing parts become empty values, and the parameter names are always present.
                var queryString = "response_type=code&client_id=" + clientIdString + "&scope=" + scopeString + "&redirection_url=" + redirectUriString;

                return config.LegacyAuthorizationUri?.ToString() + "?" + queryString;
            }

            /// <summary>
            /// Creates and starts a listener on the redirect URI. It returns null when HttpListener
            /// is not supported, the URI is null, or starting fails, and callers treat null as
            /// UnsupportedAuthorizationCodeHandler.
            /// </summary>
            private static System.Net.HttpListener GetRunningHttpListener(System.Uri redirectUri)
            {
                // IsSupported is false on platforms without the HTTP listener API, so construction
                // is not even attempted there.
                if (!System.Net.HttpListener.IsSupported)
                {
                    return null;
                }

                if (redirectUri == null)
                {
                    return null;
                }

                System.Net.HttpListener httpListener = null;

                try
                {
                    httpListener = new System.Net.HttpListener();
                    // The redirect URI is used as the single prefix, so it must end in '/', as
                    // GetRedirectUri ensures.
                    httpListener.Prefixes.Add(redirectUri.ToString());
                    // Start throws, for example an HttpListenerException when the port is already
                    // taken or the prefix cannot be registered; the catch below turns that into
                    // null.
                    httpListener.Start();
                    return httpListener;
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not get available http listener with url: \"" + redirectUri + "\", " + e, "GetRunningHttpListener");
                    // Closes a listener that was created but did not start, so its resources are
                    // released before returning null.
                    httpListener?.Close();
                }

                return null;
            }
            
            /// <summary>
            /// Blocking version of the refresh request, with the same form and the same status
            /// mapping: 400 gives InvalidOldRefreshToken, a DNS failure or a non-web exception
            /// gives NetworkError, and other failures keep Unknown.
            /// </summary>
            private static RefreshTokenResult GetTokenFromServerWithRefreshTokenString(OAuth2Config config, string refreshTokenString)
            {
                if (config == null || string.IsNullOrWhiteSpace(refreshTokenString))
                {
                    return new RefreshTokenResult();
                }

                var scopeString = string.Empty;
                if (config.AccessTokenScope != null)
                {
                    scopeString = string.Join(" ", config.AccessTokenScope.ToArray());
                }

                var queryParams = new Dictionary<string, string>
                {
                    {Key.GrantType.GetDescription(), GrantType.RefreshToken.GetDescription()},
                    {Key.RefreshToken.GetDescription(), refreshTokenString},
                    {Key.Scope.GetDescription(), scopeString}
                };

                var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(config.RefreshTokenUri);
                if (httpWebRequest == null)
                {
                    return new RefreshTokenResult
                    {
                        Status = RefreshTokenStatus.NetworkError
                    };
                }

                httpWebRequest.Method = "POST";

                var requestBodyInBytes = System.Text.Encoding.UTF8.GetBytes(GetEncodedUriQueryParameters(queryParams));
                httpWebRequest.ContentLength = requestBodyInBytes.Length;

                var content = string.Empty;
                var status = RefreshTokenStatus.Unknown;
                
                try
                {
                    // ContentLength was set above, before the request stream is opened here.
                    using (var outputStream = httpWebRequest.GetRequestStream())
                    {
                        outputStream.Write(requestBodyInBytes, 0, requestBodyInBytes.Length);
                    }

                    using (var httpWebResponse = httpWebRequest.GetResponse())
                    {
                        using (var responseStream = httpWebResponse.GetResponseStream())
                        {
                            if (responseStream == null)
                            {
                                return new RefreshTokenResult
                                {
                                    Status = RefreshTokenStatus.NetworkError
                                };
                            }

                            using (var sr = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8))
                            {
                                content = sr.ReadToEnd();
                            }
                        }
                    }

                    status = RefreshTokenStatus.Ok;
                }
                catch (System.Net.WebException webException)
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not get refresh token response: " + webException, "GetTokenFromServerWithRefreshTokenString");
                    
                    if (webException.Status == System.Net.WebExceptionStatus.ProtocolError)
                    {
                        using (var errorHttpWebResponse = webException.Response as System.Net.HttpWebResponse)
                        {
                            if (errorHttpWebResponse != null && errorHttpWebResponse.StatusCode == System.Net.HttpStatusCode.BadRequest)
                            {
                                status = RefreshTokenStatus.InvalidOldRefreshToken;
                            }
                        }
                    }

                    if (webException.Status == System.Net.WebExceptionStatus.NameResolutionFailure)
                    {
                        status = RefreshTokenStatus.NetworkError;
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not get refresh token response: " + e, "GetTokenFromServerWithRefreshTokenString");
                    status = RefreshTokenStatus.NetworkError;
                }

                return new RefreshTokenResult
                {
                    Status = status,
                    Token = ParseToken(content)
                };
            }
            
            /// <summary>
            /// Blocking version of the code exchange. It posts the same five-field form to
            /// AccessTokenUri and returns null only for bad input, a missing request or a missing
            /// stream; otherwise it returns ParseToken of the body, which is empty after a logged
            /// failure.
            /// </summary>
            private static OAuth2TokenInfo GetTokenFromServerWithAuthorizationCode(OAuth2Config config, string authorizationCode)
            {
                if (config == null || string.IsNullOrWhiteSpace(authorizationCode))
                {
                    return null;
                }
                
                var queryParams = new Dictionary<string, string>
                {
                    {Key.ClientId.GetDescription(), config.ClientId},
                    {Key.ClientSecret.GetDescription(), config.ClientSecret},
                    {Key.Code.GetDescription(), authorizationCode},
                    {Key.GrantType.GetDescription(), GrantType.AuthorizationCode.GetDescription()},
                    {Key.RedirectionUrl.GetDescription(), config.RedirectUri.ToString()}
                };

                var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(config.AccessTokenUri);
                if (httpWebRequest == null)
                {
                    return null;
                }

                httpWebRequest.Method = "POST";

                var requestBodyInBytes = System.Text.Encoding.UTF8.GetBytes(GetEncodedUriQueryParameters(queryParams));
                httpWebRequest.ContentLength = requestBodyInBytes.Length;
                
                var content = string.Empty;

                try
                {
                    using (var outputStream = httpWebRequest.GetRequestStream())
                    {
                        outputStream.Write(requestBodyInBytes, 0, requestBodyInBytes.Length);
                    }

                    using (var httpWebResponse = httpWebRequest.GetResponse())
                    {
                        using (var responseStream = httpWebResponse.GetResponseStream())
                        {
                            if (responseStream == null)
                            {
                                return null;
                            }

                            using (var sr = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8))
                            {
                                content = sr.ReadToEnd();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not get access token response: " + e, "GetTokenFromServerWithAuthorizationCode");
                }

                return ParseToken(content);
            }

            /// <summary>
            /// Blocking version of OnAuthorizeAsync with the same step order and statuses. The
            /// calling thread is held while GetContext waits for the browser.
            /// </summary>
            protected override AuthorizeResult OnAuthorize(System.Threading.CancellationToken cancellationToken)
            {
                var httpListener = GetRunningHttpListener(_config?.RedirectUri);
                if (httpListener == null)
                {
                    return new AuthorizeResult
                    {
                        Status = AuthorizeStatus.UnsupportedAuthorizationCodeHandler
                    };
                }

                try
                {
                    var urlString = GetFullAuthorizationUrl(_config);
                    // The URL probe here is a blocking GET against the full primary authorization
                    // URL.
                    if (!CheckUrlAvailable(urlString))
                    {
                        urlString = GetFullLegacyAuthorizationUrl(_config);
                    }

                    if (string.IsNullOrWhiteSpace(urlString))
                    {
                        return new AuthorizeResult
                        {
                            Status = AuthorizeStatus.InvalidAuthorizationUri
                        };
                    }

                    if (!LaunchUserAgentToAuthorize(new Uri(urlString)))
                    {
                        return new AuthorizeResult
                        {
                            Status = AuthorizeStatus.UnsupportedUserAgent
                        };
                    }

                    var authorizationCode = GetAuthorizationCodeFromHttpListener(httpListener, cancellationToken);
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return new AuthorizeResult
                        {
                            Status = AuthorizeStatus.CancelledAuthorization
                        };
                    }

                    if (string.IsNullOrWhiteSpace(authorizationCode))
                    {
                        return new AuthorizeResult
                        {
                            Status = AuthorizeStatus.InvalidAuthorizationCode
                        };
                    }
                    
                    _tokenInfo = GetTokenFromServerWithAuthorizationCode(_config, authorizationCode);
                    if (_tokenInfo == null)
                    {
                        return new AuthorizeResult
                        {
                            Status = AuthorizeStatus.InvalidToken
                        };
                    }

                    return new AuthorizeResult
                    {
                        Status = AuthorizeStatus.Ok,
                        Token = _tokenInfo
                    };
                }
                finally
                {
                    // Scheduled in the background like the async path, so every return, including
                    // early ones, leaves cleanup to CloseHttpListener.
                    CloseHttpListener(httpListener);
                }
            }

            /// <summary>
            /// Opens the system browser at the authorization URL. The bool result decides between
            /// continuing and UnsupportedUserAgent.
            /// </summary>
            protected virtual bool LaunchUserAgentToAuthorize(System.Uri uri)
            {
                return WebBrowserManager.Launch(uri);
            }

            protected override OAuth2Config OnGetConfig()
            {
                return _config;
            }

            /// <summary>
            /// Returns the token from the last authorize or refresh call, or null before any call
            /// or after one that failed.
            /// </summary>
            protected override OAuth2TokenInfo OnGetToken()
            {
                return _tokenInfo;
            }

            /// <summary>
            /// Answers one listener request and records an authorization code if the request
            /// carries one. Every request gets a body: the decoded favicon for paths starting with
            /// /favicon.ico, otherwise the success message. Once a code is held, it stops the loop
            /// and arranges a later request so the blocked GetContext returns.
            /// </summary>
            private void OnHandleHttpListenerRequest(object o)
            {
                // Only HttpListenerContext items are handled; anything else queued here is
                // ignored.
                if (!(o is System.Net.HttpListenerContext httpListenerContext))
                {
                    return;
                }

                var requestedUrl = httpListenerContext.Request?.RawUrl;
                var queryString = httpListenerContext.Request?.QueryString;
                // The code is read from the query parameter named by Key.Code, for example from
                // "/?code=abc". Requests without it, such as the favicon request, leave
                // authorizationCode null.
                var authorizationCode = queryString?[Key.Code.GetDescription()];

                var bytes = System.Text.Encoding.UTF8.GetBytes(AuthorizationSuccessMessage);
                if (!string.IsNullOrWhiteSpace(requestedUrl) && requestedUrl.StartsWith("/favicon.ico"))
                {
                    bytes = Convert.FromBase64String(EncodedFavIcon);
                }

                var response = httpListenerContext.Response;
                // ContentLength64 is set before writing, so the response is sent with that fixed
                // length rather than chunked.
                response.ContentLength64 = bytes.Length;
                
                try
                {
                    // Disposing the output stream ends the response, which lets the browser finish
                    // loading the page.
                    using (var outputStream = response.OutputStream)
                    {
                        outputStream.Write(bytes, 0, bytes.Length);
                        outputStream.Flush();
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error(e.ToString(), "OnHandleHttpListenerRequest");
                }
                
                // The first non-blank code wins. Later requests, including the internal ones, do
                // not replace it.
                if (string.IsNullOrWhiteSpace(_authorizationCode))
                {
                    if (!string.IsNullOrWhiteSpace(authorizationCode))
                    {
                        _authorizationCode = authorizationCode;
                    }
                }

                // This check reads the field, not the local, so every request handled after a code
                // arrives (for example a favicon request) also schedules another delayed request.
                if (!string.IsNullOrWhiteSpace(_authorizationCode))
                {
                    // Clearing the flag alone does not end the loop, because it is already blocked
                    // in GetContext and only rechecks after the next request.
                    _shouldKeepListening = false;
                    
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        // Request.Url is the full local URL of this request, including its query,
                        // so the later GET reaches the same listener.
                        var uri = httpListenerContext.Request.Url;
                        try
                        {
                            // The GET is sent two seconds later. When it arrives, the blocked
                            // GetContext returns, and the loop sees _shouldKeepListening false and
                            // exits. Failures are ignored, because by then the listener may
                            // already be closed.
                            System.Threading.Thread.Sleep(2000);
                            var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
                            using (httpWebRequest.GetResponse())
                            {
                            }
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    });
                }
            }

            /// <summary>
            /// Stores the config every other member reads and returns this, so Initialize can be
            /// chained right after construction, as OnGetClient does.
            /// </summary>
            protected override OAuth2Client OnInitialize(OAuth2Config config)
            {
                _config = config;
                return this;
            }

            /// <summary>
            /// A blank refresh token is rejected with InvalidOldRefreshToken and no network call.
            /// </summary>
            protected override RefreshTokenResult OnRefreshToken(string refreshTokenString)
            {
                if (string.IsNullOrWhiteSpace(refreshTokenString))
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Refresh token string is invalid", "OnRefreshToken");
                    return new RefreshTokenResult
                    {
                        Status = RefreshTokenStatus.InvalidOldRefreshToken
                    };
                }

                // As in the async path, _tokenInfo takes the result's token even when the refresh
                // failed.
                var result = GetTokenFromServerWithRefreshTokenString(_config, refreshTokenString);
                _tokenInfo = result?.Token;
                return result;
            }

            /// <summary>
            /// Verification uses the stored config and leaves _tokenInfo unchanged.
            /// </summary>
            protected override VerifyTokenResult OnVerifyToken(string accessTokenString)
            {
                return VerifyTokenFromServerWithAccessTokenString(_config, accessTokenString);
            }

            /// <summary>
            /// Reads the lifetime from two possible keys and takes the larger value. For example,
            /// expires_in 3600 with no time-interval key gives Max(3600, 0) = 3600. A null object
            /// or two missing keys give 0.
            /// </summary>
            private static int ParseExpiresIn(JsonObject jsonObject)
            {
                if (jsonObject == null)
                {
                    return 0;
                }
                
                var expiresIn = 0;
                if (jsonObject.HasKey(Key.ExpiresIn.GetDescription()))
                {
                    expiresIn = jsonObject.ParseInt(Key.ExpiresIn.GetDescription());
                }

                var timeInterval = 0;
                if (jsonObject.HasKey(Key.TimeInterval.GetDescription()))
                {
                    timeInterval = jsonObject.ParseInt(Key.TimeInterval.GetDescription());
                }

                return Math.Max(expiresIn, timeInterval);
            }

            /// <summary>
            /// Maps a JSON token response into OAuth2TokenInfo. Content that JsonFactory cannot
            /// turn into an object is logged and gives null. That null is what OnAuthorize treats
            /// as InvalidToken.
            /// </summary>
            private static OAuth2TokenInfo ParseToken(string content)
            {
                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                if (jsonObject == null)
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not parse access token response: \"" + content + "\"", "ParseToken");
                    return null;
                }

                // ErrorDescription falls back from the description key to the message key. The
                // Optional entries accept snake_case or camelCase names, so either "account_id" or
                // "accountId" fills the same entry.
                return new OAuth2TokenInfo
                {
                    AccessToken = jsonObject.ParseString(Key.AccessToken.GetDescription()),
                    Error = ParseTokenError(jsonObject.ParseString(Key.Error.GetDescription())),
                    ErrorDescription = jsonObject.ParseString(Key.ErrorDescription.GetDescription()) ?? jsonObject.ParseString(Key.ErrorMessage.GetDescription()),
                    ExpiresIn = ParseExpiresIn(jsonObject),
                    RefreshToken = jsonObject.ParseString(Key.RefreshToken.GetDescription()),
                    Scope = ParseTokenScope(jsonObject),
                    TokenType = jsonObject.ParseString(Key.TokenType.GetDescription()),
                    Optional = new Dictionary<string, string>
                    {
                        ["account_id"] = jsonObject.ParseString("account_id") ?? jsonObject.ParseString("accountId"),
                        ["client_id"] = jsonObject.ParseString("client_id") ?? jsonObject.ParseString("clientId")
                    }
                };
            }

            /// <summary>
            /// A missing error string means no error. Otherwise it returns the first ErrorType
            /// whose description equals the string exactly (case-sensitive), or Unknown when none
            /// does.
            /// </summary>
            private static ErrorType ParseTokenError(string errorString)
            {
                if (errorString == null)
                {
                    return ErrorType.Ok;
                }

                // Enum.GetValues yields the values in their numeric order, which is the order used
                // when matching descriptions.
                var errorTypes = (ErrorType[]) Enum.GetValues(typeof(ErrorType));
                foreach (var errorType in errorTypes)
                {
                    if (errorType.GetDescription().Equals(errorString))
                    {
                        return errorType;
                    }
                }

                return ErrorType.Unknown;
            }
            
            /// <summary>
            /// Accepts the scope either as one space-separated string or as a JSON array of
            /// strings. It returns null when the key is absent or when the array has no non-blank
            /// entries.
            /// </summary>
            private static string[] ParseTokenScope(JsonObject jsonObject)
            {
                if (jsonObject == null)
                {
                    return null;
                }

                if (!jsonObject.HasKey(Key.Scope.GetDescription()))
                {
                    return null;
                }

                var scopeString = jsonObject.ParseString(Key.Scope.GetDescription());
                // For example, "email profile.write" becomes ["email", "profile.write"]. A string
                // form always returns here, so the array branch is only tried when ParseString
                // gives null.
                var scopeInArray = scopeString?.Split(' ');
                if (scopeInArray != null)
                {
                    return scopeInArray;
                }

                // Array form: each element is read as a string, and blank or missing elements are
                // dropped.
                var scopeJsonArray = jsonObject.ParseJsonArray(Key.Scope.GetDescription());
                if (scopeJsonArray == null)
                {
                    return null;
                }

                var length = scopeJsonArray.Size();
                var scopeList = new List<string>();
                for (var i = 0; i < length; ++i)
                {
                    var anScope = scopeJsonArray.ParseString(i);
                    if (!string.IsNullOrWhiteSpace(anScope))
                    {
                        scopeList.Add(anScope);
                    }
                }

                // An array with only blank entries gives null, the same as a missing key.
                if (scopeList.Count <= 0)
                {
                    return null;
                }

                return scopeList.ToArray();
            }

            /// <summary>
            /// Turns a 400 verification error body into a status by its numeric code field.
            /// Unparseable JSON and any code not listed below are logged and reported as
            /// InvalidToken.
            /// </summary>
            private static VerifyTokenStatus ParseVerifyTokenError(string content)
            {
                var jsonObject = JsonFactory.GetInstance().GetJsonObject(content);
                if (jsonObject == null)
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not parse token verification error response: \"" + content + "\"", "ParseVerifyTokenError");
                    return VerifyTokenStatus.InvalidToken;
                }

                // The code is read as an integer from the key named by Key.Code, the same key name
                // used for the authorization code in the redirect query.
                var errorCode = jsonObject.ParseInt(Key.Code.GetDescription());
                // Four codes map to their own statuses; every other value, including a missing
                // code, goes to default.
                switch (errorCode)
                {
                    case 4003004:
                        {
                            return VerifyTokenStatus.InvalidToken;
                        }
                    case 4003007:
                        {
                            return VerifyTokenStatus.NonExistentAccount;
                        }
                    case 4003009:
                        {
                            return VerifyTokenStatus.CredentialChanged;
                        }
                    case 4003010:
                        {
                            return VerifyTokenStatus.ExpiredToken;
                        }
                    default:
                        {
                            Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not parse token verification error response: \"" + content + "\"", "ParseVerifyTokenError");
                            return VerifyTokenStatus.InvalidToken;
                        }
                }
            }

            /// <summary>
            /// Blocking version of the verify request, with the same mapping: 200 gives Ok, 400
            /// gives a status from the error body, 500 gives ServerError, a DNS failure or a
            /// non-web exception gives NetworkError, and anything else keeps Unknown.
            /// </summary>
            private static VerifyTokenResult VerifyTokenFromServerWithAccessTokenString(OAuth2Config config, string accessTokenString)
            {
                if (config == null)
                {
                    return new VerifyTokenResult();
                }

                if (string.IsNullOrWhiteSpace(accessTokenString))
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Access token string is invalid", "VerifyTokenFromServerWithAccessTokenString");
                    return new VerifyTokenResult
                    {
                        Status = VerifyTokenStatus.InvalidToken
                    };
                }

                var httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(config.TokenInfoUri);
                if (httpWebRequest == null)
                {
                    return new VerifyTokenResult
                    {
                        Status = VerifyTokenStatus.NetworkError
                    };
                }

                httpWebRequest.Method = "GET";
                // The access token travels in an AuthKey header, as in the async path.
                httpWebRequest.Headers["AuthKey"] = accessTokenString;

                var content = string.Empty;
                var status = VerifyTokenStatus.Unknown;
                try
                {
                    using (var httpWebResponse = httpWebRequest.GetResponse())
                    {
                        using (var responseStream = httpWebResponse.GetResponseStream())
                        {
                            if (responseStream == null)
                            {
                                return new VerifyTokenResult
                                {
                                    Status = VerifyTokenStatus.NetworkError
                                };
                            }

                            using (var sr = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8))
                            {
                                content = sr.ReadToEnd();
                            }
                        }
                    }

                    status = VerifyTokenStatus.Ok;
                }
                catch (System.Net.WebException webException)
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not get verify token response: " + webException, "VerifyTokenFromServerWithAccessTokenString");
                    
                    if (webException.Status == System.Net.WebExceptionStatus.ProtocolError)
                    {
                        using (var errorHttpWebResponse = webException.Response as System.Net.HttpWebResponse)
                        {
                            // Only a 400 has its error body read, so the specific statuses from
                            // ParseVerifyTokenError can only come from that case.
                            if (errorHttpWebResponse != null && errorHttpWebResponse.StatusCode == System.Net.HttpStatusCode.BadRequest)
                            {
                                using (var responseStream = errorHttpWebResponse.GetResponseStream())
                                {
                                    if (responseStream != null)
                                    {
                                        using (var sr = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8))
                                        {
                                            content = sr.ReadToEnd();
                                        }
                                    }
                                }

                                if (string.IsNullOrWhiteSpace(content))
                                {
                                    status = VerifyTokenStatus.InvalidToken;
                                }
                                else
                                {
                                    status = ParseVerifyTokenError(content);
                                }
                            }
                            else if (errorHttpWebResponse != null && errorHttpWebResponse.StatusCode == System.Net.HttpStatusCode.InternalServerError)
                            {
                                status = VerifyTokenStatus.ServerError;
                            }
                        }
                    }

                    if (webException.Status == System.Net.WebExceptionStatus.NameResolutionFailure)
                    {
                        status = VerifyTokenStatus.NetworkError;
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance(typeof(DefaultOAuth2Client)).Error("Can not get verify token response: " + e, "VerifyTokenFromServerWithAccessTokenString");
                    status = VerifyTokenStatus.NetworkError;
                }

                // After a 400, content holds the error body, so the info can carry error fields.
                // The echoed token is filled in the same way as in the async version.
                var info = ParseToken(content);
                if (info != null && string.IsNullOrWhiteSpace(info.AccessToken))
                {
                    info.AccessToken = accessTokenString;
                }
                
                return new VerifyTokenResult
                {
                    Status = status,
                    Token = info
                };
            }
        }
    }
}
