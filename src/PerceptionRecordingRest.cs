using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// Holographic Simulation recording access REST helper methods.
	/// </summary>
	public static class PerceptionRecordingRest
	{
		/// <summary>
		/// Stream recording relative uri.
		/// </summary>
		private const string StreamRecordingRelativeAddress = "/api/holographic/simulation/recording";

		/// <summary>
		/// Starts recording locally.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="flags">Type of stream to start recording.</param>
		/// <returns>Returns a task with the HTTP response for starting a recording.</returns>
		public static Task<HttpResponseMessage> StartRecording(Uri uri, NetworkCredential credentials, RecordingFlags flags)
		{
			return PerceptionRecordingRest.StartRecording(uri, credentials, flags, null);
		}

		/// <summary>
		/// Starts recording locally.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="flags">Type of stream to start recording.</param>
		/// <param name="recordingName">Name of the recording, to use for future reference within PC Playback in the editor. Optional.</param>
		/// <returns>Returns a task with the HTTP response for starting a recording.</returns>
		public static Task<HttpResponseMessage> StartRecording(Uri uri, NetworkCredential credentials, RecordingFlags flags, string recordingName)
		{
			return PerceptionRecordingRest.StartRecording(uri, credentials, flags, recordingName, default(CancellationToken));
		}

		/// <summary>
		/// Starts recording locally.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <param name="flags">Type of stream to start recording.</param>
		/// <param name="recordingName">Name of the recording, to use for future reference within PC Playback in the editor. Optional.</param>
		/// <param name="cancellationToken">Cancellation token for async task.</param>
		/// <returns>Returns a task with the HTTP response for starting a recording.</returns>
		public static async Task<HttpResponseMessage> StartRecording(Uri uri, NetworkCredential credentials, RecordingFlags flags, string recordingName, CancellationToken cancellationToken)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}

			if (flags == RecordingFlags.None)
			{
				throw new ArgumentException("Recording flags must have at least one flag set.");
			}

			using (var client = RestShared.CreateHttpClient(uri, credentials))
			{
				var queryString = HttpUtility.ParseQueryString(string.Empty);
				if (flags.HasFlag(RecordingFlags.Head))
				{
					queryString["head"] = "1";
				}

				if (flags.HasFlag(RecordingFlags.Hands))
				{
					queryString["hands"] = "1";
				}

				if (flags.HasFlag(RecordingFlags.SpatialMapping))
				{
					queryString["spatialMapping"] = "1";
				}

				if (flags.HasFlag(RecordingFlags.SingleFrameSpatialMapping))
				{
					queryString["singleSpatialMappingFrame"] = "1";
				}

				if (flags.HasFlag(RecordingFlags.Environment))
				{
					queryString["environment"] = "1";
				}

				if (string.IsNullOrWhiteSpace(recordingName))
				{
					queryString["name"] = "PerceptionRecording";
				}
				else
				{
					queryString["name"] = recordingName;
				}

				var address = StreamRecordingRelativeAddress + "/start?" + queryString.ToString();
				var msg = new HttpRequestMessage(HttpMethod.Post, address);
				return await client.SendAsync(msg, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Stops recording locally.
		/// </summary>
		/// <param name="uri">URI of the device portal.</param>
		/// <param name="credentials">Credentials for accessing the server.</param>
		/// <returns>Returns a task with a buffer that contains the recorded stream.</returns>
		public static async Task<byte[]> StopRecording(Uri uri, NetworkCredential credentials)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}

			using (var client = RestShared.CreateHttpClient(uri, credentials))
			{
				var fullAddress = new UriBuilder(uri) { Path = StreamRecordingRelativeAddress + "/stop" };
				return await client.GetByteArrayAsync(fullAddress.Uri).ConfigureAwait(false);
			}
		}
	}
}
