using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// Shared methods for REST request classes.
	/// </summary>
	internal static class RestShared
	{
		/// <summary>
		/// Data contract for an error response.
		/// </summary>
		[DataContract]
		private class ErrorResponse
		{
			/// <summary>
			/// Gets or sets the error code.
			/// </summary>
			[DataMember(Name = "Code")]
			public int ErrorCode = 0;

			/// <summary>
			/// Gets or sets the error reason.
			/// </summary>
			[DataMember(Name = "Reason")]
			public string Reason = string.Empty;
		}

		/// <summary>
		/// The session cookies are stored in this container.
		/// They are used to maintain the authorized state with the device service.
		/// The session cookies are persisted throughout the application lifetime.
		/// </summary>
		private static CookieContainer GlobalAppSessionCookies = new CookieContainer();

		/// <summary>
		/// Stores the CSRF cookie value used in the CSRF header.
		/// </summary>
		private static string CrossSiteRequestForgeryCookie = null;

		/// <summary>
		/// Creates a new HttpClient.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <returns><see cref="HttpClient"/> that is created and initialized.</returns>
		public static HttpClient CreateHttpClient(Uri uri, NetworkCredential credentials = null)
		{
			// Extract the CSRF header value from the session
			lock (GlobalAppSessionCookies)
			{
				var sessionCookies = GlobalAppSessionCookies.GetCookies(uri);
				for (int i = 0; i < sessionCookies.Count; i++)
				{
					if (string.Compare(sessionCookies[i].Name, "Csrf-Token", StringComparison.OrdinalIgnoreCase) == 0)
					{
						RestShared.CrossSiteRequestForgeryCookie = sessionCookies[i].Value;
						break;
					}
				}
			}

			var handler = new HttpClientHandler
			{
				AllowAutoRedirect = false, // Disables automatic redirects so pairing redirects can be detected.
				Credentials = credentials,
				UseCookies = true,
				CookieContainer = RestShared.GlobalAppSessionCookies,
				ClientCertificateOptions = ClientCertificateOption.Automatic
			};

			var client = new HttpClient(handler);

			// Add the CSRF header
			if (RestShared.CrossSiteRequestForgeryCookie != null)
			{
				client.DefaultRequestHeaders.Add("x-Csrf-Token", RestShared.CrossSiteRequestForgeryCookie);
			}

			client.BaseAddress = uri;

			return client;
		}

		/// <summary>
		/// Extracts the server error code and turns it into an HTTP exception.
		/// </summary>
		/// <param name="msg"><see cref="HttpResponseMessage"/> that may contain the code.</param>
		/// <returns>Returns an async task.</returns>
		public static async Task ThrowExceptionForFailure(HttpResponseMessage msg)
		{
			if (msg.StatusCode != HttpStatusCode.OK)
			{
				var errorCode = 0;
				var failMessage = msg.ReasonPhrase;

				// Attempt to extract the detailed error code from the response
				var fail = await DeserializeFromResponse<RestShared.ErrorResponse>(msg);
				if (fail != null)
				{
					errorCode = fail.ErrorCode;
					if (!string.IsNullOrWhiteSpace(fail.Reason))
					{
						failMessage = fail.Reason;
					}
				}

				throw new PerceptionRequestException("HTTP request failed: " + failMessage, errorCode, msg.StatusCode);
			}
		}

		/// <summary>
		/// Deserializes an HTTP response.
		/// </summary>
		/// <typeparam name="T">Type to deserialize into.</typeparam>
		/// <param name="msg">HTTP response.</param>
		/// <returns>Null if the contents could not be deserialized into the target type, otherwise the deserialized data.</returns>
		public static async Task<T> DeserializeFromResponse<T>(HttpResponseMessage msg) where T : class
		{
			if (msg == null)
			{
				throw new ArgumentNullException("msg");
			}

			if (msg.Content == null)
			{
				throw new ArgumentException("Response message has no content.");
			}

			try
			{
				var jsonSerializer = new DataContractJsonSerializer(typeof(T));
				var responseStream = await msg.Content.ReadAsStreamAsync().ConfigureAwait(false);
				return (T)jsonSerializer.ReadObject(responseStream);
			}
			catch
			{
				return null;
			}
		}
	}
}
