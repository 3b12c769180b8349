using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// Utility methods for dealing with the Holographic Emulator web socket.
	/// </summary>
	public static class PerceptionUtilityRest
	{
		/// <summary>
		/// Determines if a HTTP uri requires pairing to an emulator.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <returns>Returns a task that indicates whether pairing is required.</returns>
		public static Task<bool> IsPairingRequired(Uri uri)
		{
			return IsPairingRequired(uri, default(CancellationToken));
		}

		/// <summary>
		/// Determines if a HTTP uri requires pairing to an emulator.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task that indicates whether pairing is required.</returns>
		public static async Task<bool> IsPairingRequired(Uri uri, CancellationToken cancellationToken)
		{
			using (var client = RestShared.CreateHttpClient(uri))
			using (var response = await client.GetAsync(string.Empty, cancellationToken).ConfigureAwait(false))
			{
				if (response.StatusCode == HttpStatusCode.TemporaryRedirect)
				{
					var location = response.Headers.Location;
					if (location != null)
					{
						var locationStr = location.ToString().ToLower();
						if (locationStr.Contains("uninitialized") || locationStr.Contains("devicepair"))
						{
							return true;
						}
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Tests stored credentials.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <returns>Returns a task that indicates whether the credentials are valid.</returns>
		public static Task<bool> TestCredentials(Uri uri, NetworkCredential credentials)
		{
			return TestCredentials(uri, credentials, default(CancellationToken));
		}

		/// <summary>
		/// Tests stored credentials.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task that indicates whether the credentials are valid.</returns>
		public static async Task<bool> TestCredentials(Uri uri, NetworkCredential credentials, CancellationToken cancellationToken)
		{
			// Simple GET request to the portal.
			using (var client = RestShared.CreateHttpClient(uri, credentials))
			using (var response = await client.GetAsync(string.Empty, cancellationToken).ConfigureAwait(false))
			{
				return response.StatusCode != HttpStatusCode.Unauthorized;
			}
		}

		/// <summary>
		/// Starts the pairing sequence.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <returns>HTTP response with an HTTP code indicator whether the call succeeded.</returns>
		public static Task<HttpResponseMessage> StartPairing(Uri uri)
		{
			return StartPairing(uri, default(CancellationToken));
		}

		/// <summary>
		/// Starts the pairing sequence.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>HTTP response with an HTTP code indicator whether the call succeeded.</returns>
		public static async Task<HttpResponseMessage> StartPairing(Uri uri, CancellationToken cancellationToken)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}

			using (var client = RestShared.CreateHttpClient(uri))
			{
				// Form the POST request and return the response.
				var startPairRelativeAddress = "/api/authorize/startpair";
				var msg = new HttpRequestMessage(HttpMethod.Post, startPairRelativeAddress);
				return await client.SendAsync(msg, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Pairs with the emulator being connected to.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="user">Username.</param>
		/// <param name="password">Password.</param>
		/// <param name="pin">PIN being displayed in the emulator.</param>
		/// <returns>HTTP response with an HTTP code indicator whether the call succeeded.</returns>
		public static Task<HttpResponseMessage> Pair(Uri uri, string user, string password, string pin)
		{
			return PerceptionUtilityRest.Pair(uri, user, password, pin, default(CancellationToken));
		}

		/// <summary>
		/// Pairs with the emulator being connected to.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="user">Username.</param>
		/// <param name="password">Password.</param>
		/// <param name="pin">PIN being displayed in the emulator.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>HTTP response with an HTTP code indicator whether the call succeeded.</returns>
		public static async Task<HttpResponseMessage> Pair(Uri uri, string user, string password, string pin, CancellationToken cancellationToken)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}

			if (user == null)
			{
				throw new ArgumentNullException("user");
			}

			if (password == null)
			{
				throw new ArgumentNullException("password");
			}

			if (pin == null)
			{
				throw new ArgumentNullException("pin");
			}

			using (var client = RestShared.CreateHttpClient(uri))
			{
				var pairRelativeAddress = string.Format("/api/authorize/pair?username={0}&password={1}&pin={2}", Uri.EscapeDataString(user), Uri.EscapeDataString(password), Uri.EscapeDataString(pin));
				var msg = new HttpRequestMessage(HttpMethod.Post, pairRelativeAddress);
				return await client.SendAsync(msg, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
