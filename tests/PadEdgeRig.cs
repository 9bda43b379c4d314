/*
 * Plays the two outside parties of the pad's call-AI stream: EdiPeer serves the ticket and sync
 * HTTP endpoints from fields tests may change at any time, and PeerSocket acts as the assist
 * websocket in memory. PadRig joins a real RecordingManager and CallAiStream to them, injecting
 * the socket factory, the audio capture hook, a 50 ms delay and a settable clock, and gathers
 * every stream event in a queue. Tests drive call state through Recordings, feed audio with Pcm
 * once capture has started, and wait for events with Next.
 */
using BELROREN.FENREREN.Pad.Edge;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>The EDI's two HTTP endpoints, answering what the test sets.</summary>
    sealed class EdiPeer
    {
        public readonly HttpListener Listener = new HttpListener();
        public readonly string BaseUrl;
        public string RecordingState = "Recording";
        public int TicketStatus = 200;
        public string TicketBody = "{\"success\":true,\"data\":{\"ticket\":\"t1\"}}";

        public EdiPeer(bool start = true)
        {
            // Port 0 lets the OS choose a free loopback port, which is released and then taken by
            // the HTTP listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Listener.Prefixes.Add(BaseUrl);
            // Passing false leaves the server down until a test calls Start, so the stream's
            // requests fail meanwhile.
            if (start) Start();
        }

        public void Start()
        {
            Listener.Start();
            Task.Run(async () =>
            {
                // Fields are read on each request, so a test's later change applies to the next
                // reply; a path ending in sync gets the recording state, any other gets TicketBody
                // with TicketStatus.
                while (Listener.IsListening)
                {
                    HttpListenerContext context = await Listener.GetContextAsync();
                    bool sync = context.Request.Url.AbsolutePath.EndsWith("sync");
                    byte[] body = Encoding.UTF8.GetBytes(sync ? "{\"success\":true,\"data\":{\"recordingState\":\"" + RecordingState + "\"}}" : TicketBody);
                    context.Response.StatusCode = sync ? 200 : TicketStatus;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }
    }

    /// <summary>The assist websocket's far end: it answers the start message with asr.ready and keeps the frames.</summary>
    sealed class PeerSocket : WebSocket
    {
        /// <summary>
        /// Messages waiting for ReceiveAsync: bytes, type, and a status only for close frames.
        /// </summary>
        readonly BlockingCollection<Tuple<byte[], WebSocketMessageType, WebSocketCloseStatus?>> incoming = new BlockingCollection<Tuple<byte[], WebSocketMessageType, WebSocketCloseStatus?>>();
        public readonly List<byte[]> Frames = new List<byte[]>();
        public string Start;
        /// <summary>
        /// Starts set; resetting it blocks binary sends so queued audio backs up behind them.
        /// </summary>
        public readonly ManualResetEventSlim SendOpen = new ManualResetEventSlim(true);
        WebSocketState state = WebSocketState.Open;

        public void Push(string json) => Arrive(Tuple.Create(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, (WebSocketCloseStatus?)null));
        public void PushClose(WebSocketCloseStatus status) => Arrive(Tuple.Create(new byte[0], WebSocketMessageType.Close, (WebSocketCloseStatus?)status));

        /// <summary>A message that arrives after Abort is lost, as on a real socket.</summary>
        void Arrive(Tuple<byte[], WebSocketMessageType, WebSocketCloseStatus?> message) { lock (incoming) if (!incoming.IsAddingCompleted) incoming.Add(message); }

        public override WebSocketCloseStatus? CloseStatus => null;
        public override string CloseStatusDescription => null;
        public override WebSocketState State => state;
        public override string SubProtocol => null;
        /// <summary>
        /// Takes the same lock as Arrive, so no message is added after CompleteAdding, where Add
        /// would throw.
        /// </summary>
        public override void Abort() { state = WebSocketState.Aborted; lock (incoming) incoming.CompleteAdding(); }
        public override Task CloseAsync(WebSocketCloseStatus status, string description, CancellationToken token) => Task.CompletedTask;
        public override Task CloseOutputAsync(WebSocketCloseStatus status, string description, CancellationToken token) => Task.CompletedTask;
        public override void Dispose() { }

        public override async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken token)
        {
            // Take blocks on a pool thread until a message comes; once adding is completed and the
            // queue is empty it throws, which ends the reader.
            var message = await Task.Run(() => incoming.Take(token));
            Buffer.BlockCopy(message.Item1, 0, buffer.Array, buffer.Offset, message.Item1.Length);
            // Close frames report zero bytes with the pushed status; other messages report their
            // full length as one whole message.
            return message.Item2 == WebSocketMessageType.Close ? new WebSocketReceiveResult(0, message.Item2, true, message.Item3, "") : new WebSocketReceiveResult(message.Item1.Length, message.Item2, true);
        }

        public override async Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType type, bool end, CancellationToken token)
        {
            // Copies just the segment's bytes, so the caller may reuse its buffer.
            byte[] bytes = buffer.Skip(0).ToArray();
            // A text send is taken as the start message: it is kept and answered with asr.ready at
            // once, without waiting on SendOpen.
            if (type == WebSocketMessageType.Text) { Start = Encoding.UTF8.GetString(bytes); Push("{\"event\":\"asr.ready\"}"); return; }
            // While SendOpen is reset, this send stalls until the test sets it again or the token
            // is cancelled.
            await Task.Run(() => SendOpen.Wait(token));
            lock (Frames) Frames.Add(bytes);
        }
    }

    /// <summary>
    /// RecordingManager and CallAiStream joined as Program joins them, with the test playing the
    /// phone box (channel events and captured audio) and the EDI server.
    /// </summary>
    sealed class PadRig : IDisposable
    {
        public readonly EdiPeer Edi;
        public readonly RecordingManager Recordings = new RecordingManager();
        public readonly BlockingCollection<JObject> Events = new BlockingCollection<JObject>();
        public readonly CallAiStream Stream;
        public PeerSocket Socket;
        /// <summary>
        /// Clock handed to the stream; tests move it forward to make time pass without waiting.
        /// </summary>
        public DateTime Now = DateTime.UtcNow;
        readonly ManualResetEventSlim capturing = new ManualResetEventSlim();
        /// <summary>
        /// Set by the latest capture call, so Pcm feeds that channel and generation.
        /// </summary>
        Action<short, uint, byte[]> enqueue;
        short channel;
        int generation;

        public PadRig(bool serverUp = true)
        {
            // The stream starts from a timer in the program; xunit's context would wait for it to end.
            SynchronizationContext.SetSynchronizationContext(null);
            Edi = new EdiPeer(serverUp);
            Recordings.Login(Edi.BaseUrl, "pad/call-ai/stream", "token", "store-1", "pad-1");
            // Each socket the stream opens replaces Socket, so tests always see the latest one.
            Stream = new CallAiStream(Recordings, Events.Add, socketFactory: () => Socket = new PeerSocket(),
                capture: (ch, gen, received) => { channel = ch; generation = gen; enqueue = received; capturing.Set(); return () => { }; },
                delay: (span, token) => Task.Delay(50, token), now: () => Now);
        }

        /// <summary>Ends the stream and the server, so no retries go on behind later tests.</summary>
        public void Dispose()
        {
            // The stream is switched off before the listener closes, so its last requests do not
            // start a retry loop.
            Stream.SetEnabled(false);
            Edi.Listener.Close();
        }

        /// <summary>Takes events until one with that name (and status) comes; fails after 10 s.</summary>
        public JObject Next(string name, string status = null)
        {
            JObject data;
            // Non-matching events are dropped; each wait lasts up to 10 s, so a steady flow of
            // other events could stretch the total.
            while (Events.TryTake(out data, 10000))
                if ((string)data["event"] == name && (status == null || (string)data["status"] == status)) return data;
            throw new Xunit.Sdk.XunitException("no " + name + " " + status);
        }

        public void Pcm(int size, byte value = 1)
        {
            // Waits up to 10 s for capture to start before feeding bytes.
            capturing.Wait(10000);
            enqueue(channel, (uint)generation, Enumerable.Repeat(value, size).ToArray());
        }
    }
}
