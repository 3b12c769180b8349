/*
 * Drives a device end to end from the command line. It checks whether pairing is needed and, if
 * so, pairs with a PIN the user types, then tests the credentials. It starts a head-and-hands
 * recording, sends three small test packets through a stream sink, closes the sink, then stops the
 * recording and saves its bytes to a temp file. That file is uploaded and, under its file name,
 * loaded, played, paused, stopped, unloaded and deleted, with the device's reply printed after
 * each step.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// Example of the library's jobs against a device: pairing, recording, streaming, recordings on the device and their playback.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Runs every step against the device and prints what each returned.
		/// </summary>
		/// <param name="args">The device URI, user and password.</param>
		public static async Task Main(string[] args)
		{
			// Exactly three arguments are needed; with any other count only the usage line prints
			// and nothing is sent to the device.
			if (args.Length != 3)
			{
				Console.WriteLine("Usage: Example <device uri> <user> <password>");
				return;
			}

			var uri = new Uri(args[0]);
			var credentials = new NetworkCredential(args[1], args[2]);

			var pairingRequired = await PerceptionUtilityRest.IsPairingRequired(uri).ConfigureAwait(false);
			Console.WriteLine("Pairing required: " + pairingRequired);
			if (pairingRequired)
			{
				using (var res = await PerceptionUtilityRest.StartPairing(uri).ConfigureAwait(false))
				{
					Console.WriteLine("Start pairing: " + res.StatusCode);
				}

				Console.Write("PIN shown by the device: ");
				// ReadLine gives null once input has ended, so the PIN falls back to an empty
				// string, and surrounding spaces are trimmed before pairing.
				var pin = Console.ReadLine() ?? string.Empty;
				using (var res = await PerceptionUtilityRest.Pair(uri, credentials.UserName, credentials.Password, pin.Trim()).ConfigureAwait(false))
				{
					Console.WriteLine("Pair: " + res.StatusCode);
				}
			}

			Console.WriteLine("Credentials valid: " + await PerceptionUtilityRest.TestCredentials(uri, credentials).ConfigureAwait(false));

			var manager = new PerceptionRecordingManager(uri, credentials);
			await manager.StartRecording(RecordingFlags.Head | RecordingFlags.Hands).ConfigureAwait(false);
			Console.WriteLine("Recording started");

			var sink = await RestSimulationStreamSink.Create(uri, credentials, true).ConfigureAwait(false);
			// The control mode is read once after the sink is created and again after it is
			// closed, so the two printed values can be compared.
			Console.WriteLine("Stream sink created, control mode: " + await PerceptionSimulationRest.GetControlMode(uri, credentials, CancellationToken.None).ConfigureAwait(false));
			foreach (var types in new[] { StreamDataTypes.Head, StreamDataTypes.Hands, StreamDataTypes.Head | StreamDataTypes.Eyes })
			{
				// Each test packet is 16 bytes: the first four hold the int value of the type
				// flags in the machine's byte order, and the other twelve stay zero.
				var packet = new byte[16];
				BitConverter.GetBytes((int)types).CopyTo(packet, 0);
				sink.OnPacketReceived((uint)packet.Length, packet);
				Console.WriteLine("Packet sent: " + types);
			}

			await sink.Close(CancellationToken.None).ConfigureAwait(false);
			Console.WriteLine("Stream sink closed, control mode: " + await PerceptionSimulationRest.GetControlMode(uri, credentials, CancellationToken.None).ConfigureAwait(false));

			var recordingFile = Path.Combine(Path.GetTempPath(), "ExampleRecording.bin");
			// Only the file name, ExampleRecording.bin, is kept; every later playback call names
			// the recording by it, not by the full temp path.
			var recording = Path.GetFileName(recordingFile);
			// This no-argument StopRecording ends the capture started above and returns its bytes;
			// the one-argument overload further down stops playback of a named recording instead.
			File.WriteAllBytes(recordingFile, await manager.StopRecording().ConfigureAwait(false));
			Console.WriteLine("Recording stopped, saved {0} bytes to {1}", new FileInfo(recordingFile).Length, recordingFile);

			await manager.UploadRecording(recordingFile).ConfigureAwait(false);
			Console.WriteLine("Uploaded; recordings: " + string.Join(", ", await manager.GetRecordings().ConfigureAwait(false)));

			await manager.LoadRecording(recording).ConfigureAwait(false);
			Console.WriteLine("Loaded; loaded recordings: " + string.Join(", ", await manager.GetLoadedRecordings().ConfigureAwait(false)));
			Console.WriteLine("Types: " + await manager.GetRecordingTypes(recording).ConfigureAwait(false));

			await manager.PlayRecording(recording).ConfigureAwait(false);
			Console.WriteLine("Played, state: " + await manager.GetRecordingState(recording).ConfigureAwait(false));
			await manager.PauseRecording(recording).ConfigureAwait(false);
			Console.WriteLine("Paused, state: " + await manager.GetRecordingState(recording).ConfigureAwait(false));
			await manager.StopRecording(recording).ConfigureAwait(false);
			Console.WriteLine("Stopped, state: " + await manager.GetRecordingState(recording).ConfigureAwait(false));

			await manager.UnloadRecording(recording).ConfigureAwait(false);
			Console.WriteLine("Unloaded; loaded recordings: " + string.Join(", ", await manager.GetLoadedRecordings().ConfigureAwait(false)));
			await manager.DeleteRecording(recording).ConfigureAwait(false);
			Console.WriteLine("Deleted; recordings: " + string.Join(", ", await manager.GetRecordings().ConfigureAwait(false)));
		}
	}
}
