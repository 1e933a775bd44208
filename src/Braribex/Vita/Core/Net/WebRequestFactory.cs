using System;
using System.Net;

namespace Braribex.Vita.Core.Net
{
    public class WebRequestFactory
    {
        private static readonly WebRequestFactory Instance = new WebRequestFactory();

        public static WebRequestFactory GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// An HTTP(S) request for the uri carrying the program's user agent, or null for another
        /// scheme or a bad uri.
        /// </summary>
        public HttpWebRequest GetHttpWebRequest(Uri uri)
        {
            try
            {
                var request = WebRequest.Create(uri) as HttpWebRequest;
                if (request != null)
                {
                    request.UserAgent = WebUserAgent.GetModuleInstanceName() + "/" + WebUserAgent.GetModuleVersion();
                }
                return request;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
