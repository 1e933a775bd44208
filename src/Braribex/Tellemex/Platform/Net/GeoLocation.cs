/*
 * Finds this machine's country code from a response header sent back by a configured HTTP
 * endpoint; the response body is never read. Check and CheckAsync share one path. GetServerUri
 * resolves the endpoint, the shared web request factory builds the request, and on a 200 or 204
 * status the header value goes to the private constructor. Any other outcome is logged and returns
 * an instance whose CountryCode is "Unknown", so neither method returns null.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;

namespace Braribex.Tellemex.Platform.Net {
	/// <summary>GeoLocation provides API to query country regarding how users access.</summary>
	/// <example>
	/// <b>Query country of this machine.</b><br />
	/// <code language="cs">
	/// using System;
	/// using Braribex.Tellemex.Platform.Net;
	/// 
	/// void QueryGeoLocation() {
	///   GeoLocation geoLocation = GeoLocation.Check();
	/// 
	///   Console.WriteLine("Country Code: " + geoLocation.CountryCode);
	/// }
	/// </code>
	/// </example>
	internal class GeoLocation {
		/// <summary>Asynchronously queries GeoLocation.</summary>
		/// <returns>A task that query GeoLocation.</returns>
		/// <seealso cref="GeoLocation.Check()" />
		public static async Task<GeoLocation> CheckAsync() {
			// This default instance is what every early exit and the catch block return.
			GeoLocation result = new GeoLocation(string.Empty);
			Uri geoLocationUri = GetServerUri();
			if (geoLocationUri == null) {
				Logger.GetInstance(typeof(GeoLocation)).Error("Cannot create request uri");
				return result;
			}

			HttpWebRequest webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(geoLocationUri);
			if (webRequest == null) {
				Logger.GetInstance(typeof(GeoLocation)).Error("Cannot create request with uri: " + geoLocationUri);
				return result;
			}

			try {
				using (WebResponse response = await webRequest.GetResponseAsync().ConfigureAwait(false)) {
					// The pattern match rejects a null or non-HTTP response and, in the same step,
					// binds httpResponse for the status and header reads below.
					if (!(response is HttpWebResponse httpResponse)) {
						Logger.GetInstance(typeof(GeoLocation)).Error("Cannot get response in async with uri: " + geoLocationUri);
						return result;
					}

					HttpStatusCode httpStatusCode = httpResponse.StatusCode;
					// The header may be absent and give null; the constructor then keeps
					// "Unknown".
					string countryCode = httpResponse.Headers.Get("X-BRARIBEX-Request-Country-Code");
					// Only 200 and 204 count as success. HttpWebRequest already throws
					// WebException for error statuses, so this default branch catches the
					// remaining non-error codes, which are logged and leave the result at
					// "Unknown".
					switch (httpStatusCode) {
						case HttpStatusCode.OK:
						case HttpStatusCode.NoContent:
							result = new GeoLocation(countryCode);
							break;
						default:
							Logger.GetInstance(typeof(GeoLocation)).Error("Cannot get successful status code in async: " + httpStatusCode);
							return result;
					}
				}
			} catch (Exception e) {
				Logger.GetInstance(typeof(GeoLocation)).Error(e.ToString());
			}

			return result;
		}

		/// <value>
		/// Country code. For example: "US" for United States, "TW" for Taiwan.<br />
		/// Value will be "Unknown" when country cannot be identified.
		/// </value>
		public string CountryCode {
			get;
		} = "Unknown";
		
		/// <summary>
		/// A null, empty or whitespace code keeps the "Unknown" default. Any other value is
		/// upper-cased with the current culture, so a header value of "tw" becomes "TW".
		/// </summary>
		private GeoLocation(string countryCode) {
			if (!string.IsNullOrWhiteSpace(countryCode)) {
				CountryCode = countryCode.ToUpper();
			}
		}

		/// <summary>Query GeoLocation.</summary>
		/// <returns>GeoLocation</returns>
		/// <seealso cref="GeoLocation.CheckAsync()" />
		public static GeoLocation Check() {
			GeoLocation result = new GeoLocation(string.Empty);
			Uri geoLocationUri = GetServerUri();
			if (geoLocationUri == null) {
				Logger.GetInstance(typeof(GeoLocation)).Error("Cannot create request uri");
				return result;
			}

			HttpWebRequest webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(geoLocationUri);
			if (webRequest == null) {
				Logger.GetInstance(typeof(GeoLocation)).Error("Cannot create request with uri: " + geoLocationUri);
				return result;
			}

			try {
				using (WebResponse response = webRequest.GetResponse()) {
					if (!(response is HttpWebResponse httpResponse)) {
						Logger.GetInstance(typeof(GeoLocation)).Error("Cannot get response with uri: " + geoLocationUri);
						return result;
					}

					HttpStatusCode httpStatusCode = httpResponse.StatusCode;
					string countryCode = httpResponse.Headers.Get("X-BRARIBEX-Request-Country-Code");
					switch (httpStatusCode) {
						case HttpStatusCode.OK:
						case HttpStatusCode.NoContent:
							result = new GeoLocation(countryCode);
							break;
						default:
							Logger.GetInstance(typeof(GeoLocation)).Error("Cannot get successful status code: " + httpStatusCode);
							return result;
					}
				}
			} catch (Exception e) {
				Logger.GetInstance(typeof(GeoLocation)).Error(e.ToString());
			}

			return result;
		}

		/// <summary>
		/// Resolves the endpoint from configuration under its own key, with the FeatureFactory
		/// value as the default. A null or malformed string is logged and returned as null.
		/// </summary>
		private static Uri GetServerUri() {
			string uriString = Config.GetInstance().Get("BraribexTellemexPlatformNetGeoLocationUri", FeatureFactory.Internal.NetGeoLocationUri);
			Uri uri = null;

			try {
				uri = new Uri(uriString);
			} catch (Exception e) {
				Logger.GetInstance(typeof(GeoLocation)).Error(e.ToString());
			}

			return uri;
		}
	}
}
