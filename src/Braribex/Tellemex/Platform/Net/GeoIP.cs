/*
 * Fetches this machine's IP address, city, region and network name from a configured HTTP endpoint
 * and exposes them as read-only strings. Check and CheckAsync follow the same path. GetServerUri
 * resolves the endpoint, the shared web request factory builds the request, the response body is
 * read as UTF-8, and the private constructor parses it as JSON. Every failure along the way is
 * logged and yields an instance whose four properties are all string.Empty, so neither method
 * returns null. ToString serializes the current four values back into a JSON object.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Config;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;

namespace Braribex.Tellemex.Platform.Net {
	/// <summary>GeoIP provides API to query where this machine is located.</summary>
	/// <example>
	/// <b>Query GeoIP of this machine.</b><br />
	/// <code language="cs">
	/// using System;
	/// using Braribex.Tellemex.Platform.Net;
	/// 
	/// void QueryGeoIP() {
	///   GeoIP geoIp = GeoIP.Check();
	/// 
	///   Console.WriteLine("IP address: " + geoIp.IPAddress);
	///   Console.WriteLine("City: " + geoIp.City);
	///   Console.WriteLine("Region: " + geoIp.Region);
	///   Console.WriteLine("Network: " + geoIp.Network);
	/// }
	/// </code>
	/// </example>
	internal class GeoIP {
		/// <summary>Asynchronously queries GeoIP.</summary>
		/// <returns>A task that query GeoIP.</returns>
		/// <seealso cref="GeoIP.Check()" />
		public static async Task<GeoIP> CheckAsync() {
			// Start from the empty instance so every early return and the catch block hand back an
			// object with blank fields rather than null.
			GeoIP result = new GeoIP(string.Empty);
			Uri geoIpUri = GetServerUri();
			if (geoIpUri == null) {
				Logger.GetInstance(typeof(GeoIP)).Error("Cannot create request uri in async");
				return result;
			}

			HttpWebRequest webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(geoIpUri);
			if (webRequest == null) {
				Logger.GetInstance(typeof(GeoIP)).Error("Cannot create request in async with uri: " + geoIpUri);
				return result;
			}

			try {
				// ConfigureAwait(false) keeps the continuations off any captured context. Failures
				// in the request, the response or the read are caught below and leave result
				// empty, including HTTP error statuses, which HttpWebRequest raises as
				// WebException.
				using (WebResponse webResponse = await webRequest.GetResponseAsync().ConfigureAwait(false)) {
					if (webResponse == null) {
						Logger.GetInstance(typeof(GeoIP)).Error("Cannot get response in async with uri: " + geoIpUri);
						return result;
					}
					using (Stream webResponseStream = webResponse.GetResponseStream()) {
						if (webResponseStream == null) {
							Logger.GetInstance(typeof(GeoIP)).Error("Cannot get response stream in async with uri: " + geoIpUri);
							return result;
						}

						using (StreamReader reader = new StreamReader(webResponseStream, Encoding.UTF8)) {
							string body = await reader.ReadToEndAsync().ConfigureAwait(false);
							// result is replaced only after the whole body has been read, so a
							// failed read leaves the empty instance in place.
							result = new GeoIP(body);
						}
					}
				}
			} catch (Exception e) {
				Logger.GetInstance(typeof(GeoIP)).Error(e.ToString());
			}

			return result;
		}

		/// <value>City.</value>
		public string City {
			get;
		} = string.Empty;

		/// <value>IP Address.</value>
		public string IPAddress {
			get;
		} = string.Empty;

		/// <value>Network name. For example: "Chunghwa Telecom Co., Ltd."</value>
		public string Network {
			get;
		} = string.Empty;

		/// <value>Region.</value>
		public string Region {
			get;
		} = string.Empty;

		/// <summary>
		/// Blank or whitespace data leaves all four properties at string.Empty. Otherwise each
		/// property is read from its own lowercase key with string.Empty as the fallback, so a body
		/// that lacks one key blanks only that field.
		/// </summary>
		private GeoIP(string data) {
			if (string.IsNullOrWhiteSpace(data)) {
				return;
			}

			JsonObject json = JsonFactory.GetInstance().GetJsonObject(data);
			City = json.ParseString("rcty", string.Empty);
			IPAddress = json.ParseString("rip", string.Empty);
			Network = json.ParseString("rnw", string.Empty);
			Region = json.ParseString("rrgn", string.Empty);
		}

		/// <summary>Query GeoIP.</summary>
		/// <returns>GeoIP</returns>
		/// <seealso cref="GeoIP.CheckAsync()" />
		public static GeoIP Check() {
			GeoIP result = new GeoIP(string.Empty);
			Uri geoIpUri = GetServerUri();
			if (geoIpUri == null) {
				Logger.GetInstance(typeof(GeoIP)).Error("Cannot create request uri");
				return result;
			}

			HttpWebRequest webRequest = WebRequestFactory.GetInstance().GetHttpWebRequest(geoIpUri);
			if (webRequest == null) {
				Logger.GetInstance(typeof(GeoIP)).Error("Cannot create request with uri: " + geoIpUri);
				return result;
			}

			try {
				using (WebResponse webResponse = webRequest.GetResponse()) {
					using (Stream webResponseStream = webResponse.GetResponseStream()) {
						if (webResponseStream == null) {
							Logger.GetInstance(typeof(GeoIP)).Error("Cannot get response stream with uri: " + geoIpUri);
							return result;
						}

						using (StreamReader reader = new StreamReader(webResponseStream, Encoding.UTF8)) {
							// This path blocks the calling thread for the whole request and read;
							// CheckAsync does the same work without blocking.
							result = new GeoIP(reader.ReadToEnd());
						}
					}
				}
			} catch (Exception e) {
				Logger.GetInstance(typeof(GeoIP)).Error(e.ToString());
			}

			return result;
		}

		/// <summary>
		/// Reads the endpoint string from configuration under a fixed key, passing the
		/// FeatureFactory value as the default. A null or malformed string makes the Uri
		/// constructor throw. The exception is logged and null is returned, which both Check
		/// methods treat as an early exit with the empty result.
		/// </summary>
		private static Uri GetServerUri() {
			string uriString = Config.GetInstance().Get("BraribexTellemexPlatformNetGeoIpUri", FeatureFactory.Internal.NetGeoIpUri);
			Uri uri = null;

			try {
				uri = new Uri(uriString);
			} catch (Exception e) {
				Logger.GetInstance(typeof(GeoIP)).Error(e.ToString());
			}

			return uri;
		}

		/// <summary>
		/// Returns a <see cref="System.String" /> that represents the current <see cref="GeoIP" />.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String" /> that represents the current <see cref="GeoIP" />.
		/// </returns>
		public override string ToString() {
			// Builds a new JSON object holding the current values under uppercase keys, which
			// differ from the lowercase keys the constructor reads.
			return JsonFactory.GetInstance().CreateJsonObject()
				.Put("RIP", IPAddress)
				.Put("RCTY", City)
				.Put("RRGN", Region)
				.Put("RNW", Network)
				.ToString();
		}
	}
}
