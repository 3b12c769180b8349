using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// Holographic Simulation playback REST helper methods.
	/// </summary>
	public static class PerceptionPlaybackRest
	{
		/// <summary>
		/// Recording file relative uri.
		/// </summary>
		private const string FileRelativeAddress = "/api/holographic/simulation/playback/file";

		/// <summary>
		/// Recording files relative uri.
		/// </summary>
		private const string FilesRelativeAddress = "/api/holographic/simulation/playback/files";

		/// <summary>
		/// Playback session relative uri.
		/// </summary>
		private const string SessionRelativeAddress = "/api/holographic/simulation/playback/session";

		/// <summary>
		/// Uploads a recording.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="name">Name of the recording file.</param>
		/// <param name="stream">Stream with the contents of the recording.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response for uploading the recording.</returns>
		public static Task<HttpResponseMessage> UploadRecording(Uri uri, NetworkCredential credentials, string name, Stream stream, CancellationToken cancellationToken)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}

			if (stream == null)
			{
				throw new ArgumentNullException("stream");
			}

			var content = new MultipartFormDataContent();
			content.Add(new StreamContent(stream), "file", name);
			var msg = new HttpRequestMessage(HttpMethod.Post, FileRelativeAddress) { Content = content };
			return PerceptionPlaybackRest.SendRequest(uri, credentials, msg, cancellationToken);
		}

		/// <summary>
		/// Deletes a recording.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="recording">Name of the recording.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response for deleting the recording.</returns>
		public static Task<HttpResponseMessage> DeleteRecording(Uri uri, NetworkCredential credentials, string recording, CancellationToken cancellationToken)
		{
			return PerceptionPlaybackRest.SendRecordingRequest(uri, credentials, HttpMethod.Delete, FileRelativeAddress, recording, cancellationToken);
		}

		/// <summary>
		/// Gets the recordings on the device.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response that lists the recordings.</returns>
		public static Task<HttpResponseMessage> GetRecordings(Uri uri, NetworkCredential credentials, CancellationToken cancellationToken)
		{
			return PerceptionPlaybackRest.SendRequest(uri, credentials, new HttpRequestMessage(HttpMethod.Get, FilesRelativeAddress), cancellationToken);
		}

		/// <summary>
		/// Loads a recording into the playback session.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="recording">Name of the recording.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response for loading the recording.</returns>
		public static Task<HttpResponseMessage> LoadRecording(Uri uri, NetworkCredential credentials, string recording, CancellationToken cancellationToken)
		{
			return PerceptionPlaybackRest.SendRecordingRequest(uri, credentials, HttpMethod.Post, SessionRelativeAddress + "/file", recording, cancellationToken);
		}

		/// <summary>
		/// Unloads a recording from the playback session.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="recording">Name of the recording.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response for unloading the recording.</returns>
		public static Task<HttpResponseMessage> UnloadRecording(Uri uri, NetworkCredential credentials, string recording, CancellationToken cancellationToken)
		{
			return PerceptionPlaybackRest.SendRecordingRequest(uri, credentials, HttpMethod.Delete, SessionRelativeAddress + "/file", recording, cancellationToken);
		}

		/// <summary>
		/// Gets the recordings loaded in the playback session.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response that lists the loaded recordings.</returns>
		public static Task<HttpResponseMessage> GetLoadedRecordings(Uri uri, NetworkCredential credentials, CancellationToken cancellationToken)
		{
			return PerceptionPlaybackRest.SendRequest(uri, credentials, new HttpRequestMessage(HttpMethod.Get, SessionRelativeAddress + "/files"), cancellationToken);
		}

		/// <summary>
		/// Gets the playback state of a loaded recording.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="recording">Name of the recording.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response that holds the playback state.</returns>
		public static Task<HttpResponseMessage> GetRecordingState(Uri uri, NetworkCredential credentials, string recording, CancellationToken cancellationToken)
		{
			return PerceptionPlaybackRest.SendRecordingRequest(uri, credentials, HttpMethod.Get, SessionRelativeAddress, recording, cancellationToken);
		}

		/// <summary>
		/// Gets the data types of a loaded recording.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="recording">Name of the recording.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response that holds the data types.</returns>
		public static Task<HttpResponseMessage> GetRecordingTypes(Uri uri, NetworkCredential credentials, string recording, CancellationToken cancellationToken)
		{
			return PerceptionPlaybackRest.SendRecordingRequest(uri, credentials, HttpMethod.Get, SessionRelativeAddress + "/types", recording, cancellationToken);
		}

		/// <summary>
		/// Plays a loaded recording.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="recording">Name of the recording.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response for playing the recording.</returns>
		public static Task<HttpResponseMessage> PlayRecording(Uri uri, NetworkCredential credentials, string recording, CancellationToken cancellationToken)
		{
			return PerceptionPlaybackRest.SendRecordingRequest(uri, credentials, HttpMethod.Post, SessionRelativeAddress + "/play", recording, cancellationToken);
		}

		/// <summary>
		/// Pauses a loaded recording.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="recording">Name of the recording.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response for pausing the recording.</returns>
		public static Task<HttpResponseMessage> PauseRecording(Uri uri, NetworkCredential credentials, string recording, CancellationToken cancellationToken)
		{
			return PerceptionPlaybackRest.SendRecordingRequest(uri, credentials, HttpMethod.Post, SessionRelativeAddress + "/pause", recording, cancellationToken);
		}

		/// <summary>
		/// Stops a loaded recording.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="recording">Name of the recording.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response for stopping the recording.</returns>
		public static Task<HttpResponseMessage> StopRecording(Uri uri, NetworkCredential credentials, string recording, CancellationToken cancellationToken)
		{
			return PerceptionPlaybackRest.SendRecordingRequest(uri, credentials, HttpMethod.Post, SessionRelativeAddress + "/stop", recording, cancellationToken);
		}

		/// <summary>
		/// Sends a request that names a recording in its escaped query parameter "recording".
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="method">HTTP method of the request.</param>
		/// <param name="relativeAddress">Relative address of the request, without a query.</param>
		/// <param name="recording">Name of the recording.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response.</returns>
		private static Task<HttpResponseMessage> SendRecordingRequest(Uri uri, NetworkCredential credentials, HttpMethod method, string relativeAddress, string recording, CancellationToken cancellationToken)
		{
			if (recording == null)
			{
				throw new ArgumentNullException("recording");
			}

			var queryStr = "?recording=" + Uri.EscapeDataString(recording);
			return PerceptionPlaybackRest.SendRequest(uri, credentials, new HttpRequestMessage(method, relativeAddress + queryStr), cancellationToken);
		}

		/// <summary>
		/// Sends a request through a new HTTP client.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="msg">The request to send.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response.</returns>
		private static async Task<HttpResponseMessage> SendRequest(Uri uri, NetworkCredential credentials, HttpRequestMessage msg, CancellationToken cancellationToken)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri", "URI must be non-null.");
			}

			using (var client = RestShared.CreateHttpClient(uri, credentials))
			{
				return await client.SendAsync(msg, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
