// A stand-in for the HoloLens Device Portal, for running the library and its tests here.
// It serves the endpoints that the library calls, keeps its state in memory and the uploaded recordings in a folder of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// A stand-in for the HoloLens Device Portal.
	/// </summary>
	public class DevicePortal
	{
		/// <summary>
		/// Simulation relative uri.
		/// </summary>
		private const string SimulationAddress = "/api/holographic/simulation";

		/// <summary>
		/// Playback relative uri.
		/// </summary>
		private const string PlaybackAddress = SimulationAddress + "/playback";

		/// <summary>
		/// Stream control relative uri.
		/// </summary>
		private const string StreamAddress = SimulationAddress + "/control/stream";

		/// <summary>
		/// Error code of a refusal for an unknown recording or stream.
		/// </summary>
		public const int FileNotFound = unchecked((int)0x80070002);

		/// <summary>
		/// Error code of a refusal for a request that the device's state does not allow.
		/// </summary>
		public const int InvalidState = unchecked((int)0x8007139F);

		/// <summary>
		/// Error code of a refusal for a wrong PIN or CSRF header.
		/// </summary>
		public const int AccessDenied = unchecked((int)0x80070005);

		/// <summary>
		/// Guards the state below.
		/// </summary>
		private readonly object sync = new object();

		/// <summary>
		/// The folder that holds the uploaded recordings.
		/// </summary>
		private readonly string folder = Directory.CreateTempSubdirectory("DevicePortal").FullName;

		/// <summary>
		/// The value of the Csrf-Token cookie that this device hands out.
		/// </summary>
		private readonly string csrfToken = Guid.NewGuid().ToString("N");

		/// <summary>
		/// The identifiers of the open control streams.
		/// </summary>
		private readonly HashSet<string> streams = new HashSet<string>();

		/// <summary>
		/// The playback state of each loaded recording, by name.
		/// </summary>
		private readonly Dictionary<string, string> loaded = new Dictionary<string, string>();

		/// <summary>
		/// The Authorization header that the paired credentials give, or null until paired.
		/// </summary>
		private string authorization;

		/// <summary>
		/// The simulation control mode.
		/// </summary>
		private int mode;

		/// <summary>
		/// The recording in progress, or null.
		/// </summary>
		private MemoryStream recording;

		/// <summary>
		/// Initializes a new instance of the <see cref="DevicePortal"/> class.
		/// </summary>
		/// <param name="args">Command line: --urls, and --user with --password to start paired.</param>
		public DevicePortal(string[] args)
		{
			var builder = WebApplication.CreateBuilder(args);
			builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
			if (builder.Configuration["user"] != null && builder.Configuration["password"] != null)
			{
				this.authorization = DevicePortal.BasicAuthorization(builder.Configuration["user"], builder.Configuration["password"]);
			}

			this.App = builder.Build();
			this.App.UseWebSockets();
			this.App.Use(this.CheckSession);
			this.MapPairing();
			this.MapRecording();
			this.MapPlayback();
			this.MapControl();
		}

		/// <summary>
		/// Gets the web application.
		/// </summary>
		public WebApplication App { get; }

		/// <summary>
		/// Gets the PIN that the last pairing start made, or null.
		/// </summary>
		public string Pin { get; private set; }

		/// <summary>
		/// Gets the number of open control streams.
		/// </summary>
		public int StreamCount
		{
			get
			{
				lock (this.sync)
				{
					return this.streams.Count;
				}
			}
		}

		/// <summary>
		/// Runs the stand-in until it is stopped.
		/// </summary>
		/// <param name="args">Command line: --urls, and --user with --password to start paired.</param>
		public static void Main(string[] args)
		{
			new DevicePortal(args).App.Run();
		}

		/// <summary>
		/// Redirects to pairing until paired, asks for the credentials, then hands out the session cookie and checks the CSRF header.
		/// </summary>
		private Task CheckSession(HttpContext context, Func<Task> next)
		{
			if (!context.Request.Path.StartsWithSegments("/api/authorize"))
			{
				if (this.authorization == null)
				{
					context.Response.StatusCode = StatusCodes.Status307TemporaryRedirect;
					context.Response.Headers.Location = "/devicepair.htm";
					return Task.CompletedTask;
				}

				if (context.Request.Headers.Authorization != this.authorization)
				{
					context.Response.StatusCode = StatusCodes.Status401Unauthorized;
					context.Response.Headers.WWWAuthenticate = "Basic realm=\"Device Portal\"";
					return Task.CompletedTask;
				}
			}

			var cookie = context.Request.Cookies["Csrf-Token"];
			if (cookie == null)
			{
				context.Response.Cookies.Append("Csrf-Token", this.csrfToken);
			}

			var changes = HttpMethods.IsPost(context.Request.Method) || HttpMethods.IsDelete(context.Request.Method);
			if (changes && cookie != null && context.Request.Headers["x-Csrf-Token"] != cookie)
			{
				return DevicePortal.Refuse(StatusCodes.Status403Forbidden, AccessDenied, "The x-Csrf-Token header does not match the session cookie.").ExecuteAsync(context);
			}

			return next();
		}

		/// <summary>
		/// Serves the home page and pairing.
		/// </summary>
		private void MapPairing()
		{
			this.App.MapGet("/", () => "HoloLens Device Portal stand-in");
			this.App.MapPost("/api/authorize/startpair", () =>
			{
				this.Pin = Random.Shared.Next(1000000).ToString("D6");
				Console.WriteLine("Pairing PIN: " + this.Pin);
				return Results.Ok();
			});
			this.App.MapPost("/api/authorize/pair", (HttpRequest request) =>
			{
				if (this.Pin == null || request.Query["pin"] != this.Pin)
				{
					return DevicePortal.Refuse(StatusCodes.Status403Forbidden, AccessDenied, "Wrong PIN.");
				}

				this.authorization = DevicePortal.BasicAuthorization(request.Query["username"], request.Query["password"]);
				this.Pin = null;
				Console.WriteLine("Paired with " + request.Query["username"]);
				return Results.Ok();
			});
		}

		/// <summary>
		/// Serves recording.
		/// </summary>
		private void MapRecording()
		{
			this.App.MapPost(SimulationAddress + "/recording/start", (HttpRequest request) =>
			{
				var query = request.Query;
				var types = (query["head"] == "1" ? 0x1 : 0) | (query["hands"] == "1" ? 0x2 : 0) | (query["environment"] == "1" ? 0x20 : 0) |
					(query["spatialMapping"] == "1" || query["singleSpatialMappingFrame"] == "1" ? 0x8 : 0);
				lock (this.sync)
				{
					if (this.recording != null)
					{
						return DevicePortal.Refuse(StatusCodes.Status409Conflict, InvalidState, "A recording is in progress.");
					}

					this.recording = new MemoryStream();
					this.recording.Write(BitConverter.GetBytes(types));
				}

				Console.WriteLine("Recording {0} started, types 0x{1:X}", query["name"], types);
				return Results.Ok();
			});
			this.App.MapGet(SimulationAddress + "/recording/stop", () =>
			{
				lock (this.sync)
				{
					if (this.recording == null)
					{
						return DevicePortal.Refuse(StatusCodes.Status409Conflict, InvalidState, "No recording is in progress.");
					}

					var file = this.recording.ToArray();
					this.recording = null;
					return Results.Bytes(file, "application/octet-stream");
				}
			});
		}

		/// <summary>
		/// Serves the recordings on the device and their playback.
		/// </summary>
		private void MapPlayback()
		{
			this.App.MapPost(PlaybackAddress + "/file", async (HttpRequest request) =>
			{
				foreach (var file in (await request.ReadFormAsync().ConfigureAwait(false)).Files)
				{
					using (var output = File.Create(this.FilePath(file.FileName)))
					{
						await file.CopyToAsync(output).ConfigureAwait(false);
					}
				}

				return Results.Ok();
			});
			this.App.MapDelete(PlaybackAddress + "/file", (HttpRequest request) => this.WithRecording(request, false, name =>
			{
				File.Delete(this.FilePath(name));
				this.loaded.Remove(name);
				return Results.Ok();
			}));
			this.App.MapGet(PlaybackAddress + "/files", () => DevicePortal.Json(new { recordings = Directory.GetFiles(this.folder).Select(Path.GetFileName) }));
			this.App.MapPost(PlaybackAddress + "/session/file", (HttpRequest request) => this.WithRecording(request, false, name =>
			{
				this.loaded[name] = "stopped";
				return Results.Ok();
			}));
			this.App.MapDelete(PlaybackAddress + "/session/file", (HttpRequest request) => this.WithRecording(request, true, name =>
			{
				this.loaded.Remove(name);
				return Results.Ok();
			}));
			this.App.MapGet(PlaybackAddress + "/session/files", () =>
			{
				lock (this.sync)
				{
					return DevicePortal.Json(new { recordings = this.loaded.Keys.Select(this.FilePath).ToList() });
				}
			});
			this.App.MapGet(PlaybackAddress + "/session", (HttpRequest request) => this.WithRecording(request, true, name => DevicePortal.Json(new { state = this.loaded[name] })));
			this.App.MapGet(PlaybackAddress + "/session/types", (HttpRequest request) => this.WithRecording(request, true, name =>
			{
				var file = File.ReadAllBytes(this.FilePath(name));
				var types = file.Length >= sizeof(int) ? BitConverter.ToInt32(file, 0) : 0;
				Func<int, int> bit = flag => (types & flag) != 0 ? 1 : 0;
				return DevicePortal.Json(new { head = bit(0x1), hands = bit(0x2), spatialMapping = bit(0x8), environment = bit(0x20), SixDofControllers = bit(0x40), Eyes = bit(0x80) });
			}));
			foreach (var (action, state) in new[] { ("play", "playing"), ("pause", "paused"), ("stop", "stopped") })
			{
				this.App.MapPost(PlaybackAddress + "/session/" + action, (HttpRequest request) => this.WithRecording(request, true, name =>
				{
					this.loaded[name] = state;
					return Results.Ok();
				}));
			}
		}

		/// <summary>
		/// Serves the control mode and the control streams.
		/// </summary>
		private void MapControl()
		{
			this.App.MapGet(SimulationAddress + "/control/mode", () => DevicePortal.Json(new { mode = this.mode }));
			this.App.MapPost(SimulationAddress + "/control/mode", (HttpRequest request) =>
			{
				if (!int.TryParse(request.Query["mode"], out var newMode))
				{
					return DevicePortal.Refuse(StatusCodes.Status400BadRequest, InvalidState, "The mode must be a number.");
				}

				this.mode = newMode;
				return Results.Ok();
			});
			this.App.MapPost(StreamAddress, () =>
			{
				var streamId = Guid.NewGuid().ToString("N");
				lock (this.sync)
				{
					this.streams.Add(streamId);
				}

				return DevicePortal.Json(new { streamId });
			});
			this.App.MapDelete(StreamAddress, (HttpRequest request) =>
			{
				lock (this.sync)
				{
					return this.streams.Remove(request.Query["streamId"].ToString()) ? Results.Ok() : DevicePortal.Refuse(StatusCodes.Status404NotFound, FileNotFound, "Unknown stream.");
				}
			});
			this.App.MapGet(StreamAddress, async (HttpContext context) =>
			{
				var streamId = context.Request.Query["streamId"].ToString();
				lock (this.sync)
				{
					if (!this.streams.Contains(streamId))
					{
						return DevicePortal.Refuse(StatusCodes.Status404NotFound, FileNotFound, "Unknown stream.");
					}
				}

				if (!context.WebSockets.IsWebSocketRequest)
				{
					return DevicePortal.Refuse(StatusCodes.Status400BadRequest, InvalidState, "A control stream is a web socket.");
				}

				using (var webSocket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false))
				{
					await this.ReceivePackets(streamId, webSocket).ConfigureAwait(false);
				}

				return Results.Empty;
			});
		}

		/// <summary>
		/// Receives the binary messages of a control stream until it closes: counts and logs them, and records them while a recording is in progress.
		/// </summary>
		private async Task ReceivePackets(string streamId, WebSocket webSocket)
		{
			var buffer = new byte[4096];
			var packet = new MemoryStream();
			var count = 0;
			while (true)
			{
				var result = await webSocket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
					return;
				}

				packet.Write(buffer, 0, result.Count);
				if (result.EndOfMessage)
				{
					var bytes = packet.ToArray();
					packet.SetLength(0);
					lock (this.sync)
					{
						this.recording?.Write(bytes);
					}

					count++;
					Console.WriteLine("Stream {0}: packet {1}, {2} bytes, flags 0x{3:X}", streamId, count, bytes.Length, bytes.Length >= sizeof(int) ? BitConverter.ToInt32(bytes, 0) : 0);
				}
			}
		}

		/// <summary>
		/// Runs an action on the recording that the request names, under the lock, or refuses an unknown one.
		/// </summary>
		private IResult WithRecording(HttpRequest request, bool mustBeLoaded, Func<string, IResult> action)
		{
			var name = request.Query["recording"].ToString();
			lock (this.sync)
			{
				if (mustBeLoaded ? !this.loaded.ContainsKey(name) : !File.Exists(this.FilePath(name)))
				{
					return DevicePortal.Refuse(StatusCodes.Status404NotFound, FileNotFound, "Unknown recording: " + name);
				}

				return action(name);
			}
		}

		/// <summary>
		/// Gets the path of a recording in the device's folder.
		/// </summary>
		private string FilePath(string name)
		{
			return Path.Combine(this.folder, Path.GetFileName(name));
		}

		/// <summary>
		/// Gets the Authorization header of Basic credentials.
		/// </summary>
		private static string BasicAuthorization(string user, string password)
		{
			return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
		}

		/// <summary>
		/// Answers a refusal with the body that the library reads.
		/// </summary>
		private static IResult Refuse(int status, int code, string reason)
		{
			return DevicePortal.Json(new { Code = code, Reason = reason }, status);
		}

		/// <summary>
		/// Answers JSON with the member names as written.
		/// </summary>
		private static IResult Json(object value, int status = StatusCodes.Status200OK)
		{
			return Results.Text(JsonSerializer.Serialize(value), "application/json", null, status);
		}
	}
}
