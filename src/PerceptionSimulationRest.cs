using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;


namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// Perception simulation REST helper methods.
	/// </summary>
	public static class PerceptionSimulationRest
	{
		/// <summary>
		/// Stream control relative uri.
		/// </summary>
		private const string StreamControlRelativeAddress = "/api/holographic/simulation/control/stream";

		/// <summary>
		/// Mode control relative uri.
		/// </summary>
		private const string ModeControlRelativeAddress = "/api/holographic/simulation/control/mode";

		/// <summary>
		/// Gets the current simulation control mode.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Current control mode.</returns>
		public static async Task<SimulationControlMode> GetControlMode(Uri uri, NetworkCredential credentials, CancellationToken cancellationToken)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri", "URI must be non-null.");
			}

			using (var client = RestShared.CreateHttpClient(uri, credentials))
			{
				var msg = new HttpRequestMessage(HttpMethod.Get, ModeControlRelativeAddress);
				var response = await client.SendAsync(msg, cancellationToken).ConfigureAwait(false);
				await RestShared.ThrowExceptionForFailure(response);

				var resObject = await RestShared.DeserializeFromResponse<GetControlModeResponse>(response).ConfigureAwait(false);
				return resObject.Mode;
			}
		}

		/// <summary>
		/// Sets the current simulation control mode.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="mode">Controller mode to use.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response for setting the control mode.</returns>
		public static async Task<HttpResponseMessage> SetControlMode(Uri uri, NetworkCredential credentials, SimulationControlMode mode, CancellationToken cancellationToken)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri", "URI must be non-null.");
			}

			using (var client = RestShared.CreateHttpClient(uri, credentials))
			{
				var queryStr = "?mode=" + ((int)mode).ToString();
				var msg = new HttpRequestMessage(HttpMethod.Post, ModeControlRelativeAddress + queryStr);
				return await client.SendAsync(msg, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Creates a control stream.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="normal">True to use normal priority, false to use high priority.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response for creating a control stream.</returns>
		public static async Task<HttpResponseMessage> CreateControlStream(Uri uri, NetworkCredential credentials, bool normal, CancellationToken cancellationToken)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri", "URI must be non-null.");
			}

			using (var client = RestShared.CreateHttpClient(uri, credentials))
			{
				var queryStr = "?priority=" + (normal ? "1" : "0");
				var msg = new HttpRequestMessage(HttpMethod.Post, StreamControlRelativeAddress + queryStr);
				return await client.SendAsync(msg, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Destroys a control stream.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="streamId">The stream ID, as returned by the create stream response.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response for destroying a stream.</returns>
		public static async Task<HttpResponseMessage> DestroyControlStream(Uri uri, NetworkCredential credentials, string streamId, CancellationToken cancellationToken)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}

			if (streamId == null)
			{
				throw new ArgumentNullException("streamId");
			}

			using (var client = RestShared.CreateHttpClient(uri, credentials))
			{
				var queryStr = "?streamId=" + streamId;
				var msg = new HttpRequestMessage(HttpMethod.Delete, StreamControlRelativeAddress + queryStr);
				return await client.SendAsync(msg, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Creates a websocket for stream control.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="streamId">Stream identifier corresponding to the websocket.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns the connected websocket.</returns>
		internal static BinaryWebSocket CreateControlStreamWebSocket(Uri uri, NetworkCredential credentials, string streamId, CancellationToken cancellationToken)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}

			if (streamId == null)
			{
				throw new ArgumentNullException("streamId");
			}

			var ws = new BinaryWebSocket();
			ws.ServerAddress = uri.Host;
			ws.ServerScheme = uri.Scheme;
			ws.Port = uri.Port;
			ws.Resource = StreamControlRelativeAddress + "?streamId=" + streamId;
			ws.UserAgent = "PerceptionSimulationRest";
			if ((credentials != null) && (credentials.UserName != string.Empty))
			{
				ws.Credentials = credentials;
			}

			ws.Connect(cancellationToken);
			return ws;
		}

		/// <summary>
		/// Response data type for GetControlMode.
		/// </summary>
		[DataContract]
		private class GetControlModeResponse
		{
			/// <summary>
			/// The current control mode.
			/// </summary>
			[DataMember(Name = "mode")]
			public SimulationControlMode Mode;
		}
	}
}
