using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// The library's jobs, and the rules they rest on, against the Device Portal stand-in on a free loopback port.
	/// </summary>
	public class PerceptionSimulationTests : IAsyncLifetime
	{
		/// <summary>
		/// Credentials that the paired stand-in was started with.
		/// </summary>
		private readonly NetworkCredential credentials = new NetworkCredential("user", "secret");

		/// <summary>
		/// Folder for the recording files of a test.
		/// </summary>
		private readonly string folder = Directory.CreateTempSubdirectory("PerceptionSimulationTests").FullName;

		/// <summary>
		/// The paired stand-in.
		/// </summary>
		private DevicePortal device;

		/// <summary>
		/// URI of the paired stand-in.
		/// </summary>
		private Uri uri;

		/// <summary>
		/// The recording manager of the paired stand-in.
		/// </summary>
		private PerceptionRecordingManager manager;

		/// <inheritdoc/>
		public async Task InitializeAsync()
		{
			(this.device, this.uri) = await PerceptionSimulationTests.StartDevice("--user", this.credentials.UserName, "--password", this.credentials.Password);
			this.manager = new PerceptionRecordingManager(this.uri, this.credentials, 10000);
		}

		/// <inheritdoc/>
		public Task DisposeAsync()
		{
			return this.device.App.StopAsync();
		}

		/// <summary>
		/// A recording of head and hands, stopped, uploaded and loaded, has the types head and hands.
		/// </summary>
		[Fact]
		public async Task RecordingGivesFileWithRecordedTypes()
		{
			await this.manager.StartRecording(RecordingFlags.Head | RecordingFlags.Hands);
			var recording = await this.SaveAndUpload("recorded.bin", await this.manager.StopRecording());
			await this.manager.LoadRecording(recording);

			Assert.Equal(StreamDataTypes.Head | StreamDataTypes.Hands, await this.manager.GetRecordingTypes(recording));
		}

		/// <summary>
		/// Uploaded recordings are listed, and a deleted one is gone.
		/// </summary>
		[Fact]
		public async Task RecordingsAreUploadedListedAndDeleted()
		{
			await this.SaveAndUpload("first.bin", new byte[] { 1, 0, 0, 0 });
			await this.SaveAndUpload("second.bin", new byte[] { 2, 0, 0, 0 });
			// The listing order is not guaranteed, so it is sorted before comparing.
			Assert.Equal(new[] { "first.bin", "second.bin" }, (await this.manager.GetRecordings()).OrderBy(name => name));

			await this.manager.DeleteRecording("first.bin");
			Assert.Equal(new[] { "second.bin" }, await this.manager.GetRecordings());
		}

		/// <summary>
		/// A loaded recording is listed, moves with play, pause and stop, and is gone when unloaded.
		/// </summary>
		[Fact]
		public async Task PlaybackMovesThroughItsStates()
		{
			var recording = await this.SaveAndUpload("playback.bin", new byte[] { 1, 0, 0, 0 });
			await this.manager.LoadRecording(recording);
			Assert.EndsWith(recording, Assert.Single(await this.manager.GetLoadedRecordings()));

			await this.manager.PlayRecording(recording);
			Assert.Equal(PlaybackState.Playing, await this.manager.GetRecordingState(recording));
			await this.manager.PauseRecording(recording);
			Assert.Equal(PlaybackState.Paused, await this.manager.GetRecordingState(recording));
			await this.manager.StopRecording(recording);
			Assert.Equal(PlaybackState.Stopped, await this.manager.GetRecordingState(recording));

			await this.manager.UnloadRecording(recording);
			Assert.Empty(await this.manager.GetLoadedRecordings());
		}

		/// <summary>
		/// The control mode that is set is read back; a created control stream is destroyed.
		/// </summary>
		[Fact]
		public async Task ControlModeIsSetAndStreamsAreCreatedAndDestroyed()
		{
			using (var res = await PerceptionSimulationRest.SetControlMode(this.uri, this.credentials, SimulationControlMode.RemoteProgrammatic, CancellationToken.None))
			{
				Assert.Equal(HttpStatusCode.OK, res.StatusCode);
			}

			Assert.Equal(SimulationControlMode.RemoteProgrammatic, await PerceptionSimulationRest.GetControlMode(this.uri, this.credentials, CancellationToken.None));

			string streamId;
			using (var res = await PerceptionSimulationRest.CreateControlStream(this.uri, this.credentials, true, CancellationToken.None))
			{
				Assert.Equal(HttpStatusCode.OK, res.StatusCode);
				streamId = JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.GetProperty("streamId").GetString();
			}

			using (var res = await PerceptionSimulationRest.DestroyControlStream(this.uri, this.credentials, streamId, CancellationToken.None))
			{
				Assert.Equal(HttpStatusCode.OK, res.StatusCode);
			}

			Assert.Equal(0, this.device.StreamCount);
		}

		/// <summary>
		/// The sink puts the device in remote mode, delivers a packet of its types, and on close removes its stream and puts the old mode back.
		/// </summary>
		[Fact]
		public async Task StreamSinkDeliversPacketsAndRestoresMode()
		{
			await this.manager.StartRecording(RecordingFlags.Head);
			var sink = await RestSimulationStreamSink.Create(this.uri, this.credentials, true);
			Assert.Equal(SimulationControlMode.RemoteProgrammatic, await PerceptionSimulationRest.GetControlMode(this.uri, this.credentials, CancellationToken.None));

			var packet = PerceptionSimulationTests.Packet(StreamDataTypes.Hands);
			sink.OnPacketReceived((uint)packet.Length, packet);
			// The stream and the mode are checked only after Close has finished.
			await sink.Close(CancellationToken.None);

			Assert.Equal(0, this.device.StreamCount);
			Assert.Equal(SimulationControlMode.Default, await PerceptionSimulationRest.GetControlMode(this.uri, this.credentials, CancellationToken.None));
			// Expected bytes: 1,0,0,0 for Head, then the packet 2,0,0,0,7,7,7,7, which is 12
			// bytes. The Hands packet is accepted because no types were given to Create.
			Assert.Equal(BitConverter.GetBytes((int)StreamDataTypes.Head).Concat(packet), await this.manager.StopRecording());
		}

		/// <summary>
		/// When the device refuses the control stream, creating the sink fails and puts the old mode back.
		/// </summary>
		[Fact]
		public async Task StreamSinkRestoresModeWhenStreamIsRefused()
		{
			var refusing = new DevicePortal(new[] { "--user", this.credentials.UserName, "--password", this.credentials.Password, "--urls", "http://127.0.0.1:0" });
			// This middleware runs after the session check and ahead of the endpoints. It refuses
			// only the stream POST, so the mode can still be read and set.
			refusing.App.Use((context, next) => HttpMethods.IsPost(context.Request.Method) && context.Request.Path.Value.EndsWith("/control/stream") ? Results.StatusCode(StatusCodes.Status503ServiceUnavailable).ExecuteAsync(context) : next());
			await refusing.App.StartAsync();
			try
			{
				var refusingUri = new Uri(refusing.App.Urls.First());
				await Assert.ThrowsAsync<PerceptionRequestException>(() => RestSimulationStreamSink.Create(refusingUri, this.credentials, true));

				// The mode is back to Default even though Create threw.
				Assert.Equal(SimulationControlMode.Default, await PerceptionSimulationRest.GetControlMode(refusingUri, this.credentials, CancellationToken.None));
			}
			finally
			{
				await refusing.App.StopAsync();
			}
		}

		/// <summary>
		/// Pairing with the PIN sets the credentials that TestCredentials then accepts, and no others; a cancelled pairing request is not sent.
		/// </summary>
		[Fact]
		public async Task PairingSetsTheCredentials()
		{
			var (unpaired, unpairedUri) = await PerceptionSimulationTests.StartDevice();
			try
			{
				Assert.True(await PerceptionUtilityRest.IsPairingRequired(unpairedUri));
				// A token cancelled beforehand must throw before anything reaches the device.
				await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PerceptionUtilityRest.StartPairing(unpairedUri, new CancellationToken(true)));
				using (var res = await PerceptionUtilityRest.StartPairing(unpairedUri))
				{
					Assert.Equal(HttpStatusCode.OK, res.StatusCode);
				}

				await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PerceptionUtilityRest.Pair(unpairedUri, "paired", "password", unpaired.Pin, new CancellationToken(true)));
				using (var res = await PerceptionUtilityRest.Pair(unpairedUri, "paired", "password", unpaired.Pin))
				{
					Assert.Equal(HttpStatusCode.OK, res.StatusCode);
				}

				Assert.True(await PerceptionUtilityRest.TestCredentials(unpairedUri, new NetworkCredential("paired", "password")));
				// The same user with another password must fail.
				Assert.False(await PerceptionUtilityRest.TestCredentials(unpairedUri, new NetworkCredential("paired", "other")));
			}
			finally
			{
				await unpaired.App.StopAsync();
			}
		}

		/// <summary>
		/// A refusal of the device is thrown with its code, reason and HTTP status.
		/// </summary>
		[Fact]
		public async Task RefusalBecomesPerceptionRequestException()
		{
			var e = await Assert.ThrowsAsync<PerceptionRequestException>(() => this.manager.LoadRecording("missing.bin"));

			Assert.Equal(DevicePortal.FileNotFound, e.ServerHResult);
			Assert.Equal(HttpStatusCode.NotFound, e.StatusCode);
			Assert.Contains("Unknown recording: missing.bin", e.Message);
		}

		/// <summary>
		/// A wrong PIN is refused and the device still asks for pairing.
		/// </summary>
		[Fact]
		public async Task PairWithWrongPinIsRefusedAndLeavesDeviceUnpaired()
		{
			var (unpaired, unpairedUri) = await PerceptionSimulationTests.StartDevice();
			try
			{
				(await PerceptionUtilityRest.StartPairing(unpairedUri)).Dispose();
				// A wrong PIN comes back as a 403 response rather than an exception.
				using (var res = await PerceptionUtilityRest.Pair(unpairedUri, "paired", "password", "wrong"))
				{
					Assert.Equal(HttpStatusCode.Forbidden, res.StatusCode);
				}

				Assert.True(await PerceptionUtilityRest.IsPairingRequired(unpairedUri));
			}
			finally
			{
				await unpaired.App.StopAsync();
			}
		}

		/// <summary>
		/// A recording needs at least one flag.
		/// </summary>
		[Fact]
		public async Task StartRecordingWithoutFlagsThrows()
		{
			await Assert.ThrowsAsync<ArgumentException>(() => this.manager.StartRecording(RecordingFlags.None));
		}

		/// <summary>
		/// The sink sends nothing for a packet shorter than its flags or with flags outside its types.
		/// </summary>
		[Fact]
		public async Task StreamSinkSendsOnlyWholePacketsOfItsTypes()
		{
			await this.manager.StartRecording(RecordingFlags.Head);
			var sink = await RestSimulationStreamSink.Create(this.uri, this.credentials, true, CancellationToken.None, StreamDataTypes.Head);
			var head = PerceptionSimulationTests.Packet(StreamDataTypes.Head);
			// There are three packets: 3 bytes, shorter than the 4-byte flags; Hands, outside the
			// sink's Head; and Head. Only the last may reach the recording.
			foreach (var packet in new[] { new byte[] { 1, 0, 0 }, PerceptionSimulationTests.Packet(StreamDataTypes.Hands), head })
			{
				sink.OnPacketReceived((uint)packet.Length, packet);
			}

			await sink.Close(CancellationToken.None);

			// Expected bytes: 1,0,0,0 for the recording's types, then the Head packet
			// 1,0,0,0,7,7,7,7.
			Assert.Equal(BitConverter.GetBytes((int)StreamDataTypes.Head).Concat(head), await this.manager.StopRecording());
		}

		/// <summary>
		/// Starts a stand-in on a free loopback port.
		/// </summary>
		private static async Task<(DevicePortal, Uri)> StartDevice(params string[] args)
		{
			// Port 0 lets the system pick a free port; App.Urls gives the one it bound once
			// started.
			var device = new DevicePortal(args.Concat(new[] { "--urls", "http://127.0.0.1:0" }).ToArray());
			await device.App.StartAsync();
			return (device, new Uri(device.App.Urls.First()));
		}

		/// <summary>
		/// Makes a packet whose first Int32 holds the given types.
		/// </summary>
		private static byte[] Packet(StreamDataTypes types)
		{
			return BitConverter.GetBytes((int)types).Concat(new byte[] { 7, 7, 7, 7 }).ToArray();
		}

		/// <summary>
		/// Saves a recording file and uploads it.
		/// </summary>
		private async Task<string> SaveAndUpload(string name, byte[] contents)
		{
			var path = Path.Combine(this.folder, name);
			File.WriteAllBytes(path, contents);
			await this.manager.UploadRecording(path);
			// The name is returned, not the path, because the device keeps only the file name.
			return name;
		}
	}
}
