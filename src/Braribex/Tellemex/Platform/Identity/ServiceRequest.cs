/*
 * Builds and sends one HTTP request and turns the outcome into a ServiceResponse whose Status
 * classifies it. Callers chain the Set methods to configure the underlying HttpWebRequest, then
 * call Process or ProcessAsync. Both follow the same steps: verify the token if an AccountProxy
 * was given, add it as an AuthKey header, write the optional UTF-8 body, and read the reply's
 * headers and UTF-8 body. Failures come back as data: error replies are read for their status and
 * content, and certain 400 messages ask the proxy to refresh its token.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Logger = Braribex.Vita.Core.Log.Logger;

namespace Braribex.Tellemex.Platform.Identity
{
    internal class ServiceRequest
    {
        /// <summary>
        /// Null when no proxy was given or when no request could be created; token checks and the
        /// AuthKey header are then skipped.
        /// </summary>
        private readonly AccountProxy _accountProxy;
        /// <summary>
        /// Null when the uri was null or the factory returned null. In that case every setter does
        /// nothing, and processing returns InvalidUri.
        /// </summary>
        private readonly HttpWebRequest _httpWebRequest;
        /// <summary>
        /// Stays null unless SetBody receives a non-null string; while it is null, no request
        /// stream is opened.
        /// </summary>
        private string _body;

        public async Task<ServiceResponse> ProcessAsync()
        {
            // With a proxy, a blank token returns InvalidToken at once. A token that fails
            // verification also asks the proxy for a refresh before returning InvalidToken. No
            // request is sent in either case.
            if (_accountProxy != null)
            {
                if (string.IsNullOrWhiteSpace(_accountProxy.GetAccessToken()))
                {
                    return new ServiceResponse
                    {
                        Status = ServiceResponse.ResponseStatus.InvalidToken
                    };
                }

                if (!await _accountProxy.TokenVerifyManuallyAsync().ConfigureAwait(false))
                {
                    _accountProxy.RequestTokenRefresh();
                    return new ServiceResponse()
                    {
                        Status = ServiceResponse.ResponseStatus.InvalidToken
                    };
                }
            }

            if (_httpWebRequest == null)
            {
                return new ServiceResponse
                {
                    Status = ServiceResponse.ResponseStatus.InvalidUri
                };
            }

            // The token is read after verification. SetCustomHeader skips a null or blank value,
            // so requests without a proxy carry no AuthKey header.
            SetCustomHeader("AuthKey", _accountProxy?.GetAccessToken());

            var serviceResponse = new ServiceResponse();
            try
            {
                // ContentLength must be set before the request stream is obtained. It is the byte
                // count of the UTF-8 encoding, not the string length, so "é" counts as 2.
                if (_body != null)
                {
                    var requestBodyInBytes = Encoding.UTF8.GetBytes(_body);
                    _httpWebRequest.ContentLength = requestBodyInBytes.Length;
                    using (var requestStream = await _httpWebRequest.GetRequestStreamAsync().ConfigureAwait(false))
                    {
                        await requestStream.WriteAsync(requestBodyInBytes, 0, requestBodyInBytes.Length).ConfigureAwait(false);
                    }
                }

                // Only successful replies arrive here; HttpWebRequest throws a WebException for
                // error status codes, which the catch below handles.
                using (var httpWebResponse = await _httpWebRequest.GetResponseAsync().ConfigureAwait(false))
                {
                    if (httpWebResponse == null)
                    {
                        return new ServiceResponse
                        {
                            Status = ServiceResponse.ResponseStatus.NetworkError
                        };
                    }

                    var responseHeaders = httpWebResponse.Headers;
                    if (responseHeaders != null)
                    {
                        // Copies every response header, by name, into serviceResponse.Headers.
                        foreach (var key in responseHeaders.AllKeys)
                        {
                            serviceResponse.Headers[key] = responseHeaders[key];
                        }
                    }

                    using (var httpWebResponseStream = httpWebResponse.GetResponseStream())
                    {
                        if (httpWebResponseStream == null)
                        {
                            return new ServiceResponse
                            {
                                Status = ServiceResponse.ResponseStatus.NetworkError
                            };
                        }

                        using (var httpWebResponseReader = new StreamReader(httpWebResponseStream, Encoding.UTF8))
                        {
                            // Status becomes Ok only after the whole body has been read, so a
                            // failure while reading leaves Status at Unknown and sets Error in a
                            // catch.
                            serviceResponse.Content = await httpWebResponseReader.ReadToEndAsync().ConfigureAwait(false);

                            serviceResponse.Status = ServiceResponse.ResponseStatus.Ok;
                            serviceResponse.HttpStatus = (httpWebResponse as HttpWebResponse).StatusCode;
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                // Error is recorded for every WebException. Status keeps its Unknown default
                // unless a case below matches; for example, a timeout or a 401 reply returns
                // Unknown with the exception attached.
                serviceResponse.Error = webException;

                if (webException.Status == WebExceptionStatus.ProtocolError)
                {
                    // ProtocolError means the server did reply, so its status code and body are
                    // copied for callers to inspect.
                    using (var errorHttpWebResponse = webException.Response as HttpWebResponse)
                    {
                        if (errorHttpWebResponse == null)
                        {
                            Logger.GetInstance(typeof(ServiceRequest))
                                .Error(
                                    "Cannot get http web response with uri: " +
                                    _httpWebRequest.RequestUri, "ProcessAsync");
                            return serviceResponse;
                        }

                        serviceResponse.HttpStatus = errorHttpWebResponse.StatusCode;

                        using (
                            var errorHttpWebResponseStream = errorHttpWebResponse.GetResponseStream())
                        {
                            if (errorHttpWebResponseStream == null)
                            {
                                return serviceResponse;
                            }

                            using (
                                var errorHttpWebResponseReader = new StreamReader(errorHttpWebResponseStream,
                                    Encoding.UTF8))
                            {
                                serviceResponse.Content = await errorHttpWebResponseReader.ReadToEndAsync().ConfigureAwait(false);
                            }
                        }

                        // A 400 counts as a token problem only when the JSON body's "message" is
                        // exactly "Invalid auth key" or "Expired auth key". A body that gives no
                        // message yields null through ?., so the 400 is returned with Status
                        // Unknown.
                        if (serviceResponse.HttpStatus == HttpStatusCode.BadRequest)
                        {
                            var message = JsonFactory.GetInstance().GetJsonObject(serviceResponse.Content)
                                ?.ParseString("message");
                            if (!"Invalid auth key".Equals(message) && !"Expired auth key".Equals(message))
                            {
                                return serviceResponse;
                            }

                            // Without a proxy no refresh is requested, but the status is still
                            // InvalidToken.
                            _accountProxy?.RequestTokenRefresh();
                            serviceResponse.Status = ServiceResponse.ResponseStatus.InvalidToken;
                            return serviceResponse;
                        }

                        // 404 maps to NotAvailable and 500 maps to ServerError; other
                        // protocol-error codes fall through to the final return.
                        if (serviceResponse.HttpStatus == HttpStatusCode.NotFound)
                        {
                            serviceResponse.Status = ServiceResponse.ResponseStatus.NotAvailable;
                            return serviceResponse;
                        }
                        if (serviceResponse.HttpStatus == HttpStatusCode.InternalServerError)
                        {
                            serviceResponse.Status = ServiceResponse.ResponseStatus.ServerError;
                            return serviceResponse;
                        }
                    }
                }

                // Reached only when the protocol-error branch did not return. A DNS failure is
                // reported as NetworkError.
                if (webException.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    serviceResponse.Status = ServiceResponse.ResponseStatus.NetworkError;
                    return serviceResponse;
                }
            }
            catch (Exception exception)
            {
                // Any other exception, such as one thrown while writing the body, is kept in
                // Error, with Status left at Unknown and HttpStatus unset.
                serviceResponse.Error = exception;
            }

            return serviceResponse;
        }

        /// <summary>
        /// Leaves both fields null when uri is null, and leaves the proxy unset when the factory
        /// returns no request. As a result, a bad uri always reaches the InvalidUri branch without
        /// any token check.
        /// </summary>
        public ServiceRequest(AccountProxy accountProxy, Uri uri)
        {
            if (uri == null)
            {
                return;
            }
            _httpWebRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(uri);
            if (_httpWebRequest == null)
            {
                return;
            }

            _accountProxy = accountProxy;
        }

        /// <summary>
        /// Request without an account: no token check and no AuthKey header.
        /// </summary>
        public ServiceRequest(Uri uri) : this(null, uri)
        {
        }

        /// <summary>
        /// Like the other setters, this ignores blank input and a missing request, and returns this
        /// for chaining.
        /// </summary>
        public ServiceRequest SetAccept(string accept)
        {
            if (!string.IsNullOrWhiteSpace(accept) && _httpWebRequest != null)
            {
                _httpWebRequest.Accept = accept;
            }

            return this;
        }

        /// <summary>
        /// Only null is ignored here. An empty string is stored and sent as a zero-length body,
        /// while a null argument keeps any body set earlier.
        /// </summary>
        public ServiceRequest SetBody(string body)
        {
            if (body != null)
            {
                _body = body;
            }

            return this;
        }

        public ServiceRequest SetContentType(string contentType)
        {
            if (!string.IsNullOrWhiteSpace(contentType) && _httpWebRequest != null)
            {
                _httpWebRequest.ContentType = contentType;
            }

            return this;
        }

        /// <summary>
        /// Assigning through the indexer replaces any existing value for the same header name.
        /// </summary>
        public ServiceRequest SetCustomHeader(string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value) && _httpWebRequest != null)
            {
                _httpWebRequest.Headers[key] = value;
            }

            return this;
        }

        public ServiceRequest SetVerb(string verb)
        {
            if (!string.IsNullOrWhiteSpace(verb) && _httpWebRequest != null)
            {
                _httpWebRequest.Method = verb;
            }

            return this;
        }

        /// <summary>
        /// Blocking counterpart of ProcessAsync with the same steps, except that a 403 reply is
        /// also mapped, to InsufficientPermission.
        /// </summary>
        public ServiceResponse Process()
        {
            if (_accountProxy != null)
            {
                if (string.IsNullOrWhiteSpace(_accountProxy.GetAccessToken()))
                {
                    return new ServiceResponse
                    {
                        Status = ServiceResponse.ResponseStatus.InvalidToken
                    };
                }

                if (!_accountProxy.TokenVerifyManually())
                {
                    _accountProxy.RequestTokenRefresh();
                    return new ServiceResponse()
                    {
                        Status = ServiceResponse.ResponseStatus.InvalidToken
                    };
                }
            }

            if (_httpWebRequest == null)
            {
                return new ServiceResponse
                {
                    Status = ServiceResponse.ResponseStatus.InvalidUri
                };
            }

            SetCustomHeader("AuthKey", _accountProxy?.GetAccessToken());

            var serviceResponse = new ServiceResponse();
            try
            {
                if (_body != null)
                {
                    var requestBodyInBytes = Encoding.UTF8.GetBytes(_body);
                    _httpWebRequest.ContentLength = requestBodyInBytes.Length;
                    using (var requestStream = _httpWebRequest.GetRequestStream())
                    {
                        requestStream.Write(requestBodyInBytes, 0, requestBodyInBytes.Length);
                    }
                }

                using (var httpWebResponse = _httpWebRequest.GetResponse())
                {
                    var responseHeaders = httpWebResponse.Headers;
                    if (responseHeaders != null)
                    {
                        foreach (var key in responseHeaders.AllKeys)
                        {
                            serviceResponse.Headers[key] = responseHeaders[key];
                        }
                    }

                    using (var httpWebResponseStream = httpWebResponse.GetResponseStream())
                    {
                        if (httpWebResponseStream == null)
                        {
                            return new ServiceResponse
                            {
                                Status = ServiceResponse.ResponseStatus.NetworkError
                            };
                        }

                        using (var httpWebResponseReader = new StreamReader(httpWebResponseStream, Encoding.UTF8))
                        {
                            serviceResponse.Content = httpWebResponseReader.ReadToEnd();

                            serviceResponse.Status = ServiceResponse.ResponseStatus.Ok;
                            serviceResponse.HttpStatus = (httpWebResponse as HttpWebResponse).StatusCode;
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                serviceResponse.Error = webException;

                if (webException.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var errorHttpWebResponse = webException.Response as HttpWebResponse)
                    {
                        if (errorHttpWebResponse == null)
                        {
                            Logger.GetInstance(typeof(ServiceRequest))
                                .Error(
                                    "Cannot get http web response with uri: " +
                                    _httpWebRequest.RequestUri, "Process");
                            return serviceResponse;
                        }

                        serviceResponse.HttpStatus = errorHttpWebResponse.StatusCode;

                        using (var errorHttpWebResponseStream = errorHttpWebResponse.GetResponseStream())
                        {
                            if (errorHttpWebResponseStream == null)
                            {
                                return serviceResponse;
                            }

                            using (var errorHttpWebResponseReader = new StreamReader(errorHttpWebResponseStream, Encoding.UTF8))
                            {
                                serviceResponse.Content = errorHttpWebResponseReader.ReadToEnd();
                            }
                        }

                        if (serviceResponse.HttpStatus == HttpStatusCode.BadRequest)
                        {
                            var message = JsonFactory.GetInstance().GetJsonObject(serviceResponse.Content)
                                ?.ParseString("message");
                            if (!"Invalid auth key".Equals(message) && !"Expired auth key".Equals(message))
                            {
                                return serviceResponse;
                            }

                            _accountProxy?.RequestTokenRefresh();
                            serviceResponse.Status = ServiceResponse.ResponseStatus.InvalidToken;
                            return serviceResponse;
                        }

                        // Does not return here. A 403 passes the 404, 500 and name-resolution
                        // checks and leaves through the final return with InsufficientPermission.
                        if (serviceResponse.HttpStatus == HttpStatusCode.Forbidden)
                        {
                            serviceResponse.Status = ServiceResponse.ResponseStatus.InsufficientPermission;
                        }

                        if (serviceResponse.HttpStatus == HttpStatusCode.NotFound)
                        {
                            serviceResponse.Status = ServiceResponse.ResponseStatus.NotAvailable;
                            return serviceResponse;
                        }
                        if (serviceResponse.HttpStatus == HttpStatusCode.InternalServerError)
                        {
                            serviceResponse.Status = ServiceResponse.ResponseStatus.ServerError;
                            return serviceResponse;
                        }
                    }
                }

                if (webException.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    serviceResponse.Status = ServiceResponse.ResponseStatus.NetworkError;
                    return serviceResponse;
                }
            }
            catch (Exception exception)
            {
                serviceResponse.Error = exception;
            }

            return serviceResponse;
        }
    }
}
