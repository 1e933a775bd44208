/*
 * Fetches application and download-file metadata from web services and maps the JSON responses
 * into ApplicationInfo and HttpDownloadFile lists. GetApplicationList posts EC tags to the notice
 * endpoint and builds one ApplicationInfo per update entry. It then passes the collected app ids
 * to GetCMSBundle, fills in display names by matching ids, and sorts the result by name.
 * GetAppFileList substitutes a per-application files URL into a country-specific URI and reads the
 * paths array of the response. Every request goes through HttpSend, which builds a fresh
 * HttpClient per call and blocks until the response arrives; errors are logged at debug level and
 * the list built so far is returned.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Collections.Specialized;

using ObveRio.Utility;

using log4net;

namespace ObveRio.Helper
{
    class WebServiceHelper
    {
        private static ILog s_log = LogManager.GetLogger(typeof(WebServiceHelper));

        /// <summary>
        /// Applied as the HttpClient timeout for every request sent by HttpSend.
        /// </summary>
        private static readonly double s_webServiceTimeoutSecs = 60;
       
        public static List<HttpDownloadFile> GetAppFileList(string accountId, string authToken, string filesUrl)
        {
            List<HttpDownloadFile> httpDownloadFiles = new List<HttpDownloadFile>();
            // string.Format runs outside the try block, so a malformed format string in this URI
            // throws FormatException straight to the caller.
            string webServicesUri = CountrySettingsHelper.WebServicesGetListOfAppFilesToDownloadServerUri(accountId);
            
            var headers = new Dictionary<string, string>() { { "AuthKey", authToken } };
            string url = string.Format(webServicesUri, filesUrl);
            try
            {
                // useGet is false and the body is null, so this sends a POST with no content, with
                // AuthKey as a request header and JSON as the accepted type.
                HttpResponseMessage responseMessage = HttpSend(false, url, null, headers, "application/json", null);

                if (responseMessage != null && responseMessage.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string responseText = responseMessage.Content.ReadAsStringAsync().Result;
                    if (!String.IsNullOrEmpty(responseText))
                    {
                        // The null-conditional chain walks method.http.paths; if a level is null,
                        // files is null and an empty list is returned.
                        dynamic files = ((dynamic)JToken.Parse(responseText))?.method?.http?.paths;
                        if (files != null)
                        {
                            // Each entry maps its id to FilePath and its url to HttpFileUrl, and
                            // reads size and md5 from its nested file object. An entry without
                            // file makes the dynamic access throw; the catch below then returns
                            // the entries added before it.
                            foreach (var f in files)
                            {
                                HttpDownloadFile download = new HttpDownloadFile();
                                var file = f.file;
                                download.FilePath = f.id;
                                download.FileSize = file.size;
                                download.HttpFileUrl = f.url;
                                download.MD5 = file.md5;
                                httpDownloadFiles.Add(download);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                s_log.Debug("[GetAppFileList] Error at " + e.ToString());
                return httpDownloadFiles;
            }

            return httpDownloadFiles;
        }

        /// <summary>
        /// Returns the raw response text, or an empty string on a non-OK status or an exception.
        /// The dictionary named headers is passed in the queryParams position of HttpSend, so the
        /// lowercased country code is sent as a cnty query-string parameter.
        /// </summary>
        private static string GetCMSBundle(string accountId, List<string> appIds)
        {
            string responseText = "";
            string webServicesUri = CountrySettingsHelper.WebServicesGetCMSBundleUri();
            string countryCode = CountrySettingsHelper.GetCountryCode(accountId).ToLower();
            var headers = new Dictionary<string, string>() { { "cnty", countryCode} };

            var param = new Dictionary<string, dynamic>()
            {
                { "app_ids", appIds }
            };
            
            // Produces a body shaped like {"app_ids":["a","b"]}.
            string text = JsonConvert.SerializeObject(param, Formatting.None);
            var content = new StringContent(text, Encoding.UTF8, "application/json");

            try
            {
                HttpResponseMessage responseMessage = HttpSend(false, webServicesUri, headers, null, null, content);
                if (responseMessage != null && responseMessage.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    responseText = responseMessage.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception e)
            {
                s_log.Debug("[GetCMSBundle] Error at " + e.ToString());
            }

            return responseText;
        }

        public static List<ApplicationInfo> GetApplicationList(string accountId, string authToken)
        {
            List<ApplicationInfo> ret = new List<ApplicationInfo>();

            OperatingSystem os = Environment.OSVersion;
            string[] ecTags = ECTagsHelper.GetECTags();
            // Without EC tags the method returns null rather than an empty list, so callers must
            // handle null.
            if (ecTags == null)
            {
                return null;
            }

            string webServicesUri = CountrySettingsHelper.WebServicesGetFullNoticeUri(accountId);
            var headers = new Dictionary<string, string>() { { "AuthKey", authToken } };

            var postBodyObject = new Dictionary<object, object>();
            postBodyObject.Add("ecTags", ecTags);
            postBodyObject.Add("appVersions", new string[0]);
            
            string text = JsonConvert.SerializeObject(postBodyObject, Formatting.None);
            var content = new StringContent(text, Encoding.UTF8, "application/json");
            try
            {
                HttpResponseMessage responseMessage = HttpSend(false, webServicesUri, null, headers, "application/json", content);
                if (responseMessage != null && responseMessage.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string responseText = responseMessage.Content.ReadAsStringAsync().Result;
                    if (!String.IsNullOrEmpty(responseText))
                    {
                        // If updateInfos is not an array, the cast throws InvalidCastException,
                        // which the catch below logs.
                        JArray infos = (JArray)JToken.Parse(responseText)["updateInfos"];
                        if (infos != null)
                        {
                            var appIds = new List<string>();
                            foreach (var item in infos)
                            {
                                ApplicationInfo appInfo = new ApplicationInfo();
                                appInfo.AppId = (string)item["appId"];
                                appInfo.FilesUrl = (string)item["filesUrl"];
                                appInfo.VersionId = (string)item["versionId"];
                                ret.Add(appInfo);
                                appIds.Add(appInfo.AppId);
                            }

                    
                            // If GetCMSBundle failed, parsing its empty string throws, and a
                            // missing contents array makes cmsBundle null so Count throws. Either
                            // way the outer catch logs it, and the apps collected so far are still
                            // sorted and returned without names.
                            if (appIds.Count > 0)
                            {
                                string cmsBundleText = GetCMSBundle(accountId, appIds);
                                JArray cmsBundle = (JArray)JToken.Parse(cmsBundleText)?["contents"];
                                int cmsBundlecount = cmsBundle.Count;
                                foreach (JObject cmsitem in cmsBundle)
                                {
                                    string title = (string)cmsitem["title"];
                                    string id = (string)cmsitem["id"];
                                    // The first app with this id that has no name yet takes the
                                    // title. For example, two apps with id "x" and CMS items
                                    // ("x","A") then ("x","B") are named A and B in list order.
                                    foreach (var appInfo in ret)
                                    {
                                        if (String.IsNullOrEmpty(appInfo.Name) && appInfo.AppId == id)
                                        {
                                            appInfo.Name = title;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                s_log.Debug("[GetApplicationList] Error at " + e.ToString());
            }
            // Runs on the error path as well; string ordering puts unnamed (null) apps first.
            ret = ret.OrderBy(x => x.Name).ToList();
            return ret;
        }

        // Caller is responsible to dispose the responseMessage
        public static HttpResponseMessage HttpSend(bool useGet, string uri, Dictionary<string, string> queryParams, Dictionary<string, string> headers, string acceptHeader, HttpContent body)
        {

            // The handler is disposed together with the HttpClient when the using block ends.
            HttpClientHandler httpHandler = new HttpClientHandler();
            httpHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            using (var httpClient = new HttpClient(httpHandler))
            {
                httpClient.Timeout = TimeSpan.FromSeconds(s_webServiceTimeoutSecs);
                // Sends POST bodies immediately instead of waiting for a 100-Continue reply.
                httpClient.DefaultRequestHeaders.ExpectContinue = false;

                if (headers != null && headers.Count > 0)
                {
                    var customHeaders = httpClient.DefaultRequestHeaders;

                    foreach (var key in headers.Keys)
                    {
                        // Headers.Add validates each name and value and throws for ones it
                        // rejects, such as content headers.
                        customHeaders.Add(key, headers[key]);
                    }
                }

                if (acceptHeader != null)
                {
                    httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(acceptHeader));
                }

                var uriBuilder = new UriBuilder(uri);
                if (queryParams != null && queryParams.Count > 0)
                {
                    // The existing query is merged with the new parameters, new values override
                    // same-named keys, and ToString URL-encodes the result. For example, "?a=1"
                    // with {a:2, b:3} becomes "?a=2&b=3".
                    NameValueCollection queryString = HttpUtility.ParseQueryString(uriBuilder.Query);
                    foreach (var key in queryParams.Keys)
                    {
                        queryString[key] = queryParams[key];
                    }
                    uriBuilder.Query = queryString.ToString();
                }
                uriBuilder.ToString();

                Uri uriFinal = new Uri(uriBuilder.ToString());
                
                HttpResponseMessage responseMessage;
                
                if (useGet)
                {
                    // Blocking on Result wraps failures, including a timeout, in an
                    // AggregateException.
                    responseMessage = httpClient.GetAsync(uriFinal).Result;
                }
                else
                {
                    responseMessage = httpClient.PostAsync(uriFinal, body).Result;
                }

                // The client is disposed on return, but the response content is already buffered
                // by default, so callers can still read it.
                return responseMessage;
            }
        }
    }
}
