/*
 * Forwards simulation packets to a remote server over a binary web socket, after REST calls switch
 * the server into remote programmatic control and create a control stream. Create records the
 * server's previous control mode and sets RemoteProgrammatic if needed. It then creates the stream
 * and opens the socket; if any step fails, it destroys the stream and restores the mode before
 * rethrowing. OnPacketReceived sends only packets whose leading flags word matches the chosen data
 * types, and a failed send marks the sink faulted. Close tears down the socket and stream and
 * restores the original mode, ignoring errors, and later calls return at once.
 */
namespace Microsoft.PerceptionSimulation
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Threading.Tasks;

    public class RestSimulationStreamSink : ISimulationStreamSink
    {
        [DataContract]
        private class CreateStreamResponse
        {
            /// <summary>
            /// Create rejects a response whose StreamId is null or empty.
            /// </summary>
            [DataMember(Name = "streamId")] public string StreamId = string.Empty;
        }

        private readonly Uri         uri;
        private readonly string      streamId;
        private readonly NetworkCredential credentials;
        private readonly BinaryWebSocket   webSocket;
        /// <summary>
        /// Mode the server had before Create; Close and Create's failure path restore it unless it
        /// already was RemoteProgrammatic.
        /// </summary>
        private readonly SimulationControlMode originalMode;
        /// <summary>
        /// Bit mask tested against the flags word at the start of each packet.
        /// </summary>
        private readonly StreamDataTypes     streamDataTypes;

        /// <summary>
        /// Set only when a send fails; from then on packets are dropped and IsValid is false.
        /// </summary>
        private bool faulted;
        /// <summary>
        /// Set at the end of Close, even if its cleanup calls failed.
        /// </summary>
        private bool closed;

        /// <summary>
        /// Credentials are not checked and may be null; every other reference argument is required.
        /// </summary>
        internal RestSimulationStreamSink(
            Uri uri,
            string streamId,
            NetworkCredential credentials,
            BinaryWebSocket webSocket,
            SimulationControlMode originalMode,
            StreamDataTypes streamDataTypes)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri), "URI must be non-null.");
            }

            if (string.IsNullOrEmpty(streamId))
            {
                throw new ArgumentNullException(nameof(streamId), "Stream ID must be non-null and non-empty.");
            }

            if (webSocket == null)
            {
                throw new ArgumentException("webSocket cannot be null", nameof(webSocket));
            }

            this.uri = uri;
            this.streamId = streamId;
            this.credentials = credentials;
            this.webSocket = webSocket;
            this.originalMode = originalMode;
            this.streamDataTypes = streamDataTypes;
        }

        /// <summary>
        /// Gets a value indicating whether the stream is in a usable state.
        ///
        /// If false, then the stream has faulted and should not be used.
        ///
        /// It is still possible to call the Close method when IsValid is false;
        /// the Close method will clean things up as much as possible and reset
        /// the server to its original control mode if necessary.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return !this.faulted;
            }
        }

        /// <summary>
        /// Gets the exception that corresponds to the last fault, or null if IsValid=true.
        /// </summary>
        public Exception Exception
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates a simulation stream REST sink
        /// </summary>
        public static Task<RestSimulationStreamSink> Create(
            Uri uri,
            NetworkCredential credentials,
            bool normal)
        {
            // No cancellation is possible through this overload.
            return Create(uri, credentials, normal, default(CancellationToken));
        }

        /// <summary>
        /// Creates a simulation stream REST sink
        /// </summary>
        public static Task<RestSimulationStreamSink> Create(
            Uri uri,
            NetworkCredential  credentials,
            bool normal,
            CancellationToken cancellationToken)
        {
            // By default both user input and recording packets are forwarded.
            return Create(uri, credentials, normal, cancellationToken, StreamDataTypes.UserInput | StreamDataTypes.Recording);
        }

        /// <summary>
        /// Creates a simulation stream REST sink
        /// </summary>
        public static async Task<RestSimulationStreamSink> Create(
            Uri uri,
            NetworkCredential credentials,
            bool normal,
            CancellationToken cancellationToken,
            StreamDataTypes streamDataTypes)
        {
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri), "URI must be non-null.");
            }

            // The current mode is read first so it can be restored on failure or on Close.
            SimulationControlMode oldMode = await PerceptionSimulationRest.GetControlMode(uri, credentials, cancellationToken).ConfigureAwait(false);
            if (oldMode != SimulationControlMode.RemoteProgrammatic)
            {
                // If this step throws, Create exits before the try block, so no stream cleanup or
                // mode restore runs.
                await RestShared.ThrowExceptionForFailure(await PerceptionSimulationRest.SetControlMode(uri, credentials, SimulationControlMode.RemoteProgrammatic, cancellationToken).ConfigureAwait(false));
            }

            CreateStreamResponse createStreamResponse = null;
            // Assigned only in the catch block; it is rethrown after cleanup so the caller sees
            // the original error with its stack trace.
            ExceptionDispatchInfo capturedException;
            try
            {
                HttpResponseMessage response = await PerceptionSimulationRest.CreateControlStream(uri, credentials, normal, cancellationToken).ConfigureAwait(false);
                await RestShared.ThrowExceptionForFailure(response);
                createStreamResponse = await RestShared.DeserializeFromResponse<CreateStreamResponse>(response).ConfigureAwait(false);

                // An empty ID could not address the stream, so this is treated as a failure and
                // cleaned up like any other.
                if (string.IsNullOrEmpty(createStreamResponse.StreamId))
                {
                    throw new ArgumentException("Invalid stream ID in HTTP response.");
                }

                BinaryWebSocket webSocket = PerceptionSimulationRest.CreateControlStreamWebSocket(uri, credentials, createStreamResponse.StreamId, cancellationToken);
                return new RestSimulationStreamSink(uri, createStreamResponse.StreamId, credentials, webSocket, oldMode, streamDataTypes);
            }
            catch (Exception e)
            {
                capturedException = ExceptionDispatchInfo.Capture(e);
            }

            // Only reaches this code if something above failed.
            if (!string.IsNullOrEmpty(createStreamResponse?.StreamId))
            {
                // Cleanup runs only if the server returned a stream ID; its errors are swallowed
                // so the captured exception is the one reported.
                try
                {
                    await PerceptionSimulationRest.DestroyControlStream(uri, credentials, createStreamResponse.StreamId, cancellationToken).ConfigureAwait(false);
                }
                catch
                { }
            }

            // The mode is restored only when Create changed it.
            if (oldMode != SimulationControlMode.RemoteProgrammatic)
            {
                try
                {
                    await PerceptionSimulationRest.SetControlMode(uri, credentials, oldMode, cancellationToken).ConfigureAwait(false);
                }
                catch
                { }
            }

            capturedException.Throw();
            // Only there so the method has no path that ends without returning or throwing.
            throw new InvalidOperationException("Should never reach this code.");
        }

        /// <summary>
        /// Closes the simulation stream.
        /// </summary>
        public async Task Close(CancellationToken cancellationToken)
        {
            if (this.closed)
            {
                return;
            }

            // The destroy request is started before the socket is closed and awaited afterwards.
            // Errors from either are ignored, but if Close on the socket throws, the request is
            // never awaited.
            ConfiguredTaskAwaitable<HttpResponseMessage> destroyStreamTask = PerceptionSimulationRest.DestroyControlStream(this.uri, this.credentials, this.streamId, cancellationToken).ConfigureAwait(false);
            try
            {
                this.webSocket.Close();
                await destroyStreamTask;
            }
            catch
            { }

            // Skipped when the server was already in RemoteProgrammatic mode before Create, since
            // nothing was changed.
            if (this.originalMode != SimulationControlMode.RemoteProgrammatic)
            {
                try
                {
                    await PerceptionSimulationRest.SetControlMode(this.uri, this.credentials, this.originalMode, cancellationToken).ConfigureAwait(false);
                }
                catch
                { }
            }

            // Marking closed after best-effort cleanup makes repeated Close calls no-ops, even
            // when the server calls failed.
            this.closed = true;
        }

        /// <summary>
        /// Called when the stream receives a packet.
        /// </summary>
        public void OnPacketReceived(
            uint length,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] byte[] packet)
        {
            // Packets after a fault or Close are dropped silently rather than throwing.
            if (this.faulted || this.closed)
            {
                return;
            }

            // A packet shorter than four bytes has no flags word, so it is dropped.
            if (packet.Length < sizeof(int))
            {
                return;
            }

            // For example, a mask of 0b0011 and flags of 0b0100 give 0, so that packet is dropped;
            // flags of 0b0110 share a bit and the packet is sent whole, flags included.
            int flags = BitConverter.ToInt32(packet, 0);
            if ((flags & (int)this.streamDataTypes) == 0)
            {
                return;
            }

            try
            {
                this.webSocket.Send(packet);
            }
            catch (Exception e)
            {
                // Recording the fault stops later sends, and rethrowing still reports the error to
                // the caller of this packet.
                this.faulted = true;
                this.Exception = e;
                throw;
            }
        }
    }
}
