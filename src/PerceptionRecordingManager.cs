using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// A class for managing perception recording state and interacting with recordings on a filesystem.
	/// </summary>
	public class PerceptionRecordingManager
	{
		private readonly Uri uri;
		private readonly NetworkCredential credentials;
		private readonly int requestTimeoutMs;

		/// <summary>
		/// Creates a PerceptionRecordingManager.
		/// </summary>
		/// <param name="uri">The uri of the device to connect to.</param>
		/// <param name="credentials">Credentials to use (optional).</param>
		public PerceptionRecordingManager(Uri uri, NetworkCredential credentials) : this(uri, credentials, Timeout.Infinite)
		{
		}

		/// <summary>
		/// Creates a PerceptionRecordingManager.
		/// </summary>
		/// <param name="uri">The uri of the device to connect to.</param>
		/// <param name="credentials">Credentials to use (optional).</param>
		/// <param name="requestTimeoutMs">The timeout for each request in milliseconds.</param>
		public PerceptionRecordingManager(Uri uri, NetworkCredential credentials, int requestTimeoutMs)
		{
			if (uri == null)
			{
				throw new ArgumentNullException(nameof(uri));
			}

			this.uri = uri;
			this.credentials = credentials;
			this.requestTimeoutMs = requestTimeoutMs;
		}

		/// <summary>
		/// Starts a recording.
		/// </summary>
		/// <param name="flags">The types of data to record.</param>
		public async Task StartRecording(RecordingFlags flags)
		{
			using (var res = await PerceptionRecordingRest.StartRecording(this.uri, this.credentials, flags, "PerceptionRecording", this.GetCancellationToken()).ConfigureAwait(false))
			{
				await RestShared.ThrowExceptionForFailure(res);
			}
		}

		/// <summary>
		/// Stops recording.
		/// </summary>
		/// <returns>The recording finalization data.</returns>
		public Task<byte[]> StopRecording()
		{
			return PerceptionRecordingRest.StopRecording(this.uri, this.credentials);
		}

		/// <summary>
		/// Uploads a recording.
		/// </summary>
		/// <param name="filename">The file to upload, with an absolute path.</param>
		public async Task UploadRecording(string filename)
		{
			if (filename == null)
			{
				throw new ArgumentNullException(nameof(filename));
			}

			using (var inputFile = File.Open(filename, FileMode.Open, FileAccess.Read))
			using (var res = await PerceptionPlaybackRest.UploadRecording(this.uri, this.credentials, Path.GetFileName(filename), inputFile, this.GetCancellationToken()).ConfigureAwait(false))
			{
				await RestShared.ThrowExceptionForFailure(res);
			}
		}

		/// <summary>
		/// Deletes a recording.
		/// </summary>
		/// <param name="recording">The name of the recording (without the folder path).</param>
		public async Task DeleteRecording(string recording)
		{
			using (var res = await PerceptionPlaybackRest.DeleteRecording(this.uri, this.credentials, recording, this.GetCancellationToken()).ConfigureAwait(false))
			{
				await RestShared.ThrowExceptionForFailure(res);
			}
		}

		/// <summary>
		/// Gets a list of all recordings. (Response data type for GetRecordings.)
		/// </summary>
		[DataContract]
		private class GetRecordingsResponse
		{
			/// <summary>
			/// The list of recording names (without the folder path).
			/// </summary>
			[DataMember(Name = "recordings")]
			public List<string> Recordings = new List<string>();
		}

		/// <summary>
		/// Gets a list of all recordings.
		/// </summary>
		/// <returns>Returns a list of recording names (without the folder path).</returns>
		public async Task<List<string>> GetRecordings()
		{
			using (var res = await PerceptionPlaybackRest.GetRecordings(this.uri, this.credentials, this.GetCancellationToken()).ConfigureAwait(false))
			{
				await RestShared.ThrowExceptionForFailure(res);
				var resObject = await RestShared.DeserializeFromResponse<GetRecordingsResponse>(res).ConfigureAwait(false);
				return resObject.Recordings;
			}
		}

		/// <summary>
		/// Loads a recording.
		/// </summary>
		/// <param name="recording">The name of the recording.</param>
		public async Task LoadRecording(string recording)
		{
			using (var res = await PerceptionPlaybackRest.LoadRecording(this.uri, this.credentials, recording, this.GetCancellationToken()).ConfigureAwait(false))
			{
				await RestShared.ThrowExceptionForFailure(res);
			}
		}

		/// <summary>
		/// Unloads a recording.
		/// </summary>
		/// <param name="recording">The name of the recording.</param>
		public async Task UnloadRecording(string recording)
		{
			using (var res = await PerceptionPlaybackRest.UnloadRecording(this.uri, this.credentials, recording, this.GetCancellationToken()).ConfigureAwait(false))
			{
				await RestShared.ThrowExceptionForFailure(res);
			}
		}

		/// <summary>
		/// Gets a list of all loaded recordings. (Response data type for GetLoadedRecordings.)
		/// </summary>
		[DataContract]
		private class GetLoadedRecordingsResponse
		{
			/// <summary>
			/// The list of recording names, with folder paths.
			/// </summary>
			[DataMember(Name = "recordings")]
			public List<string> Recordings = new List<string>();
		}

		/// <summary>
		/// Gets a list of all loaded recordings.
		/// </summary>
		/// <returns>Returns a list of recording names, with folder paths.</returns>
		public async Task<List<string>> GetLoadedRecordings()
		{
			using (var res = await PerceptionPlaybackRest.GetLoadedRecordings(this.uri, this.credentials, this.GetCancellationToken()).ConfigureAwait(false))
			{
				await RestShared.ThrowExceptionForFailure(res);
				var resObject = await RestShared.DeserializeFromResponse<GetLoadedRecordingsResponse>(res).ConfigureAwait(false);
				return resObject.Recordings;
			}
		}

		/// <summary>
		/// Gets the playback state of a recording. (Response data type for GetRecordingState.)
		/// </summary>
		[DataContract]
		private class GetRecordingStateResponse
		{
			/// <summary>
			/// The playback state.
			/// </summary>
			[DataMember(Name = "state")]
			public string State = string.Empty;
		}

		/// <summary>
		/// Gets the playback state of a recording.
		/// </summary>
		/// <param name="recording">The name of the recording.</param>
		/// <returns>The playback state.</returns>
		public async Task<PlaybackState> GetRecordingState(string recording)
		{
			using (var res = await PerceptionPlaybackRest.GetRecordingState(this.uri, this.credentials, recording, this.GetCancellationToken()).ConfigureAwait(false))
			{
				await RestShared.ThrowExceptionForFailure(res);
				var resObject = await RestShared.DeserializeFromResponse<GetRecordingStateResponse>(res).ConfigureAwait(false);
				PlaybackState state;
				if (!Enum.TryParse(resObject.State, true, out state))
				{
					throw new InvalidOperationException("Unknown recording state: " + resObject.State);
				}
				return state;
			}
		}

		/// <summary>
		/// Gets the data types of a recording. (Response data type for GetRecordingTypes.)
		/// </summary>
		[DataContract]
		private class GetRecordingTypesResponse
		{
			/// <summary>
			/// 1 if the Head data type is recorded, 0 otherwise.
			/// </summary>
			[DataMember(Name = "head")]
			public int Head;

			/// <summary>
			/// 1 if the Hands data type is recorded, 0 otherwise.
			/// </summary>
			[DataMember(Name = "hands")]
			public int Hands;

			/// <summary>
			/// 1 if the Light data type is recorded, 0 otherwise.
			/// </summary>
			[DataMember(Name = "light")]
			public int Light;

			/// <summary>
			/// 1 if the SpatialMapping data type is recorded, 0 otherwise.
			/// </summary>
			[DataMember(Name = "spatialMapping")]
			public int SpatialMapping;

			/// <summary>
			/// 1 if the Environment data type is recorded, 0 otherwise.
			/// </summary>
			[DataMember(Name = "environment")]
			public int Environment;

			/// <summary>
			/// 1 if the SixDofControllers data type is recorded, 0 otherwise.
			/// </summary>
			[DataMember(Name = "SixDofControllers")]
			public int SixDofControllers;

			/// <summary>
			/// 1 if the Eyes data type is recorded, 0 otherwise.
			/// </summary>
			[DataMember(Name = "Eyes")]
			public int Eyes;
		}

		/// <summary>
		/// Gets the types of data in a recording.
		/// </summary>
		/// <param name="recording">The name of the recording.</param>
		/// <returns>The types of data in the recording.</returns>
		public async Task<StreamDataTypes> GetRecordingTypes(string recording)
		{
			using (var res = await PerceptionPlaybackRest.GetRecordingTypes(this.uri, this.credentials, recording, this.GetCancellationToken()).ConfigureAwait(false))
			{
				await RestShared.ThrowExceptionForFailure(res);
				var resObject = await RestShared.DeserializeFromResponse<GetRecordingTypesResponse>(res).ConfigureAwait(false);

				return
					(resObject.Head == 1 ? StreamDataTypes.Head : 0) |
					(resObject.Hands == 1 ? StreamDataTypes.Hands : 0) |
					(resObject.SpatialMapping == 1 ? StreamDataTypes.SpatialMapping : 0) |
					(resObject.Environment == 1 ? StreamDataTypes.Environment : 0) |
					(resObject.SixDofControllers == 1 ? StreamDataTypes.SixDofControllers : 0) |
					(resObject.Eyes == 1 ? StreamDataTypes.Eyes : 0);
			}
		}

		/// <summary>
		/// Plays a recording.
		/// </summary>
		/// <param name="recording">The name of the recording.</param>
		public async Task PlayRecording(string recording)
		{
			using (var res = await PerceptionPlaybackRest.PlayRecording(this.uri, this.credentials, recording, this.GetCancellationToken()).ConfigureAwait(false))
			{
				await RestShared.ThrowExceptionForFailure(res);
			}
		}

		/// <summary>
		/// Pauses a recording.
		/// </summary>
		/// <param name="recording">The name of the recording.</param>
		public async Task PauseRecording(string recording)
		{
			using (var res = await PerceptionPlaybackRest.PauseRecording(this.uri, this.credentials, recording, this.GetCancellationToken()).ConfigureAwait(false))
			{
				await RestShared.ThrowExceptionForFailure(res);
			}
		}

		/// <summary>
		/// Stops a recording.
		/// </summary>
		/// <param name="recording">The name of the recording.</param>
		public async Task StopRecording(string recording)
		{
			using (var res = await PerceptionPlaybackRest.StopRecording(this.uri, this.credentials, recording, this.GetCancellationToken()).ConfigureAwait(false))
			{
				await RestShared.ThrowExceptionForFailure(res);
			}
		}

		/// <summary>
		/// Creates a CancellationToken based on the configured timeout.
		/// </summary>
		/// <returns>A cancellation token.</returns>
		private CancellationToken GetCancellationToken()
		{
			return this.requestTimeoutMs > 0 ? new CancellationTokenSource(this.requestTimeoutMs).Token : CancellationToken.None;
		}
	}
}
