using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;

namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// Synchronous client web socket that sends binary messages.
	/// </summary>
	internal class BinaryWebSocket
	{
		/// <summary>
		/// The underlying web socket.
		/// </summary>
		private readonly ClientWebSocket webSocket = new ClientWebSocket();

		/// <summary>
		/// Gets or sets the host name or address of the server.
		/// </summary>
		public string ServerAddress { get; set; }

		/// <summary>
		/// Gets or sets the scheme of the server, "http" or "https", connected as ws or wss.
		/// </summary>
		public string ServerScheme { get; set; }

		/// <summary>
		/// Gets or sets the port of the server.
		/// </summary>
		public int Port { get; set; }

		/// <summary>
		/// Gets or sets the resource to connect to: its path and query.
		/// </summary>
		public string Resource { get; set; }

		/// <summary>
		/// Gets or sets the User-Agent header sent when connecting.
		/// </summary>
		public string UserAgent { get; set; }

		/// <summary>
		/// Gets or sets the credentials for accessing the server.
		/// </summary>
		public NetworkCredential Credentials { get; set; }

		/// <summary>
		/// Connects to the server.
		/// </summary>
		/// <param name="cancellationToken">Cancellation token for the connection.</param>
		public void Connect(CancellationToken cancellationToken)
		{
			var scheme = string.Equals(this.ServerScheme, "https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
			var address = new Uri(scheme + "://" + this.ServerAddress + ":" + this.Port + this.Resource);
			this.webSocket.Options.Credentials = this.Credentials;
			if (this.UserAgent != null)
			{
				this.webSocket.Options.SetRequestHeader("User-Agent", this.UserAgent);
			}

			this.webSocket.ConnectAsync(address, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Sends bytes as one binary message.
		/// </summary>
		/// <param name="data">The bytes to send.</param>
		public void Send(byte[] data)
		{
			this.webSocket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Closes the connection.
		/// </summary>
		public void Close()
		{
			this.webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
			this.webSocket.Dispose();
		}
	}
}
