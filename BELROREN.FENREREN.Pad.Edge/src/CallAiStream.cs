/*
 * Streams the audio of one active call to a real-time assist service over a WebSocket and passes
 * the service's events to the changed callback. Refresh runs from a three-second timer and after
 * SetEnabled or Select. It picks an eligible call and starts Run, which repeats RunAttempt until
 * cancellation or a non-retryable failure. Each attempt checks recording state, gets a ticket over
 * HTTP, opens the socket and starts native buffer capture. It then runs a sender task that frames
 * queued PCM beside a receiver task that parses events. The epoch string lets callbacks and events
 * from an earlier stream be recognised and dropped.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BELROREN.FENREREN.Pad.Edge {
    public sealed partial class CallAiStream {
        /// <summary>
        /// Signature the native library calls back with for each captured buffer; StartCapture
        /// turns an instance into a function pointer and returns 1 from it in every case.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int RecordBuffer(short channel, uint user, IntPtr data, int size);
        /// <summary>
        /// StartCapture calls this with kind 4 to begin capture, with kind 5 inside the returned
        /// stop action, and with kind 7 and extra 160 right after starting; a negative result
        /// counts as failure each time.
        /// </summary>
        [DllImport("qnviccub.dll", EntryPoint = "QNV_RecordBuf", CallingConvention = CallingConvention.StdCall)] private static extern int RecordBuf(short channel, uint kind, int user, int extra, IntPtr pointer);
        /// <summary>
        /// gate is the one lock for current, streamContext, epoch, cancellation and ignored, and it
        /// is also taken by the capture enqueue path.
        /// </summary>
        private readonly RecordingManager recordings; private readonly Action<JObject> changed; private readonly object gate = new object();
        /// <summary>
        /// Each delegate left null falls back to the real socket connect, a new ClientWebSocket,
        /// native StartCapture, Task.Delay or DateTime.UtcNow. ignored holds call session ids that
        /// Refresh must not start, until SetEnabled or Select clears the set. The timer is kept in
        /// a field so it stays referenced.
        /// </summary>
        private readonly Func<ClientWebSocket, Uri, CancellationToken, Task> connect; private readonly Func<WebSocket> socketFactory; private readonly Func<short, int, Action<short, uint, byte[]>, Action> capture; private readonly Func<TimeSpan, CancellationToken, Task> delay; private readonly Func<DateTime> now; private readonly HashSet<string> ignored = new HashSet<string>(); private readonly Timer timer;
        /// <summary>
        /// epoch is null when no stream runs. captureGeneration is incremented once per attempt and
        /// tags capture callbacks. Once a capture stop fails, captureBlocked fails every later
        /// attempt, and retainedCallback keeps that delegate reachable for the native side.
        /// </summary>
        private CancellationTokenSource cancellation; private bool enabled; private JObject current, streamContext; private string epoch; private int captureGeneration; private bool captureBlocked; private RecordBuffer retainedCallback;
        /// <summary>
        /// The timer first fires after 3000 ms and then every 3000 ms on a pool thread, so Refresh
        /// can run at the same time as the public methods.
        /// </summary>
        public CallAiStream(RecordingManager recordings, Action<JObject> changed, Func<ClientWebSocket, Uri, CancellationToken, Task> connect = null, Func<WebSocket> socketFactory = null, Func<short, int, Action<short, uint, byte[]>, Action> capture = null, Func<TimeSpan, CancellationToken, Task> delay = null, Func<DateTime> now = null) { this.recordings = recordings; this.changed = changed; this.connect = connect ?? ((socket, uri, token) => socket.ConnectAsync(uri, token)); this.socketFactory = socketFactory ?? (() => new ClientWebSocket()); this.capture = capture ?? StartCapture; this.delay = delay ?? Task.Delay; this.now = now ?? (() => DateTime.UtcNow); timer = new Timer(_ => Refresh(), null, 3000, 3000); }
        /// <summary>
        /// Stop first publishes callAi.ended for any running stream. Clearing ignored lets calls
        /// that failed or were stopped earlier be picked again on the following Refresh.
        /// </summary>
        public void SetEnabled(bool value) { Stop(); lock (gate) { enabled = value; ignored.Clear(); } Refresh(); }
        /// <summary>
        /// Every active call other than sid is ignored, so the next Refresh can start only sid, and
        /// only if sid passes the checks there; if sid is not active, nothing starts.
        /// </summary>
        public void Select(string sid) { Stop(); lock (gate) { ignored.Clear(); foreach (var call in recordings.ActiveCalls()) { if ((string)call["callSessionId"] != sid) ignored.Add((string)call["callSessionId"]); } } Refresh(); }
        /// <summary>
        /// While a stream runs, other active calls are marked ignored, and the stream is stopped if
        /// its context is no longer current or its call left the active list. Otherwise, when
        /// enabled and logged in, it starts the first call that is not ignored, has a known
        /// direction, is natively owned and matches the context. Run runs synchronously up to its
        /// first await while gate is still held (Monitor is reentrant), so epoch is set before the
        /// lock is released.
        /// </summary>
        public void Refresh() { lock (gate) { JObject[] calls = recordings.ActiveCalls(); JObject context = recordings.LoginSnapshot(); if (current != null) { foreach (JObject other in calls) if ((string)other["callSessionId"] != (string)current["callSessionId"]) ignored.Add((string)other["callSessionId"]); if (!recordings.ContextIsCurrent(streamContext) || !calls.Any(call => (string)call["callSessionId"] == (string)current["callSessionId"])) Stop(); return; } if (!enabled || context == null) return; JObject active = calls.FirstOrDefault(call => !ignored.Contains((string)call["callSessionId"]) && (string)call["direction"] != "unknown" && (bool?)call["nativeOwned"] == true && RecordingManager.MatchesContext(call, context)); if (active == null) return; current = active; streamContext = context; cancellation = new CancellationTokenSource(); Run(active, context, cancellation.Token); } }
        /// <summary>
        /// Code goes out with status events. Retryable decides whether Run tries again after the
        /// delay or publishes "failed" and ignores the call.
        /// </summary>
        private sealed class AiFailure : Exception { public AiFailure(string code, string message, bool retryable) : base(message) { Code = code; Retryable = retryable; } public string Code { get; private set; } public bool Retryable { get; private set; } }
        /// <summary>
        /// Runs one stream under a new epoch, repeating attempts: a retryable failure is published
        /// as "retrying" and tried again after the delay; a final one as "failed", and the call is
        /// ignored from then on. Cancellation (Stop) ends it quietly, and nothing escapes it.
        /// </summary>
        private async void Run(JObject call, JObject context, CancellationToken token) {
            // Replacing epoch under gate makes Publish and enqueue calls from any earlier stream
            // see a mismatch and drop their work. streamEpoch keeps this stream's value for those
            // comparisons.
            string streamEpoch, sid = (string)call["callSessionId"]; lock (gate) { streamEpoch = epoch = Guid.NewGuid().ToString("N"); }
            try {
                while (true) {
                    AiFailure failure;
                    // An attempt that returns without throwing counts as a retryable
                    // AI_STREAM_CLOSED. Other exceptions become retryable only while the token is
                    // live, the call has not ended and the context is current. An
                    // OperationCanceledException then maps to AI_TIMEOUT, for example when the
                    // 30-second setup limit or a 15-second frame send expires. If the filter is
                    // false, the exception reaches the outer catch and Run ends with a log line.
                    try { await RunAttempt(call, context, streamEpoch, token).ConfigureAwait(false); failure = new AiFailure("AI_STREAM_CLOSED", "识别连接已结束", true); }
                    catch (AiFailure ex) { failure = ex; }
                    catch (Exception ex) when (!token.IsCancellationRequested && !recordings.IsCallEnded(sid) && recordings.ContextIsCurrent(context)) { failure = new AiFailure(ex is OperationCanceledException ? "AI_TIMEOUT" : "AI_NETWORK_ERROR", ex.Message, true); }
                    // Cancellation wins over any failure, so a Stop produces no "retrying" or
                    // "failed" event.
                    if (token.IsCancellationRequested) return;
                    LogHelper.Log("AI session=" + sid + " epoch=" + streamEpoch + " failure code=" + failure.Code + " retryable=" + failure.Retryable + " message=" + failure.Message);
                    // The stream fields are cleared only if epoch still equals this stream's
                    // value, so a newer stream started meanwhile keeps its state.
                    if (!failure.Retryable) { lock (gate) { Status(call, context, streamEpoch, "callAi.changed", "failed", failure.Message, failure.Code, false); ignored.Add(sid); if (epoch == streamEpoch) { current = null; streamContext = null; epoch = null; } } return; }
                    Status(call, context, streamEpoch, "callAi.changed", "retrying", failure.Message, failure.Code, true);
                    // The next attempt reuses the same epoch. The delay throws on cancellation,
                    // and the outer catch absorbs that without logging.
                    await delay(TimeSpan.FromSeconds(3), token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) { if (!token.IsCancellationRequested) LogHelper.Log("AI session=" + sid + " epoch=" + streamEpoch + " ended: " + ex.Message); }
        }
        /// <summary>
        /// One connection attempt: sync, ticket, socket connect and start message, then capture
        /// with sender and receiver tasks until one of them ends. The using blocks dispose the
        /// socket, queue and linked token source when it returns or throws.
        /// </summary>
        private async Task RunAttempt(JObject call, JObject context, string streamEpoch, CancellationToken token) {
            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(token)) using (var queue = new BlockingCollection<byte[]>(250)) using (var socket = socketFactory()) {
                // A blocked capture means an earlier native capture may still be delivering, so no
                // new one is started.
                if (captureBlocked) { GC.KeepAlive(retainedCallback); throw new AiFailure("CAPTURE_STOP_FAILED", "旧采集未确认停止，请重启程序后再开启辅助", false); }
                // The 30-second limit covers everything up to the start message and is lifted once
                // streaming starts. The call's channel is 1-based and the native one is 0-based,
                // so channel 1 becomes 0.
                attempt.CancelAfter(TimeSpan.FromSeconds(30)); Action stopCapture = null; long receivedBytes = 0, sentBytes = 0, nonSilentBytes = 0; string phase = "sync_wait"; short channel = (short)((int)call["channel"] - 1); int generation = Interlocked.Increment(ref captureGeneration);
                // Runs on the native callback thread. It drops buffers from another epoch, channel
                // or generation, those arriving after cancellation or a context change, and those
                // that are empty, over 3200 bytes or odd in length. When the 250-item queue is
                // full, TryAdd fails and adding is completed, which the sender turns into
                // CAPTURE_BACKPRESSURE.
                Action<short, uint, byte[]> enqueue = (ch, user, pcm) => { lock (gate) { if (epoch != streamEpoch || ch != channel || (int)user != generation || attempt.IsCancellationRequested || !recordings.ContextIsCurrent(context)) return; if (pcm == null || pcm.Length == 0 || pcm.Length > 3200 || pcm.Length % 2 != 0) return; if (queue.IsAddingCompleted) return; if (!queue.TryAdd(pcm)) queue.CompleteAdding(); } };
                try {
                    // A socketError value that is present and not null in the context fails at
                    // once without retry.
                    if (context["socketError"] != null && context["socketError"].Type != JTokenType.Null) throw new AiFailure("AI_SOCKET_CONFIG_INVALID", (string)context["socketError"], false);
                    // Only "Recording" lets the attempt go on. A null, empty or Pending state is
                    // retryable. Ready, Interrupted, Failed and NoAudio give AI_CALL_ENDED, and
                    // any other value gives AI_CALL_STATE_INVALID; both of these are final.
                    JObject sync = await recordings.SynchronizeForAi((string)call["callSessionId"], context, attempt.Token).ConfigureAwait(false); string recordingState = (string)sync["recordingState"]; LogHelper.Log("AI session=" + call["callSessionId"] + " epoch=" + streamEpoch + " phase=sync_ack recording_state=" + recordingState); if (recordingState != "Recording") { if (string.IsNullOrEmpty(recordingState) || recordingState == "Pending") throw new AiFailure("AI_CALL_NOT_READY", "正在同步通话状态", true); bool terminal = new[] { "Ready", "Interrupted", "Failed", "NoAudio" }.Contains(recordingState); throw new AiFailure(terminal ? "AI_CALL_ENDED" : "AI_CALL_STATE_INVALID", terminal ? "录音会话已收尾，辅助不可用" : "录音会话状态异常，请检查服务端状态", false); } attempt.Token.ThrowIfCancellationRequested(); recordings.AiCallSnapshot((string)call["callSessionId"], context);
                    // phase records the last step reached and appears in the summary log when the
                    // attempt ends.
                    phase = "ticket"; Status(call, context, streamEpoch, "callAi.changed", "connecting", "正在连接实时辅助", null, true); LogHelper.Log("AI session=" + call["callSessionId"] + " epoch=" + streamEpoch + " phase=ticket");
                    JObject data;
                    using (var client = recordings.CreateClient(context))
                    using (
                        var response = await client.PostAsync(
                            "pad/call-ai/session-ticket",
                            new StringContent(new JObject { ["callSessionId"] = call["callSessionId"], ["deviceId"] = call["deviceId"] }.ToString(Formatting.None), Encoding.UTF8, "application/json"),
                            attempt.Token
                        ).ConfigureAwait(false)
                    ) {
                        recordings.EnsureContext(context);
                        int status = (int)response.StatusCode;
                        // 401 and 403 and then 400, 404 and 405 are final failures. Any other
                        // non-success status retries with its number in the code; for example 503
                        // gives retryable AI_HTTP_503.
                        if (status == 401 || status == 403)
                            throw new AiFailure("AI_UNAUTHORIZED", "辅助服务无权限，请重新登录或联系管理员", false);
                        if (status == 400 || status == 404 || status == 405)
                            throw new AiFailure("AI_ENDPOINT_UNAVAILABLE", "实时辅助接口不受支持，请检查EDI版本与地址", false);
                        if (!response.IsSuccessStatusCode)
                            throw new AiFailure("AI_HTTP_" + status, "辅助服务暂不可用（HTTP " + status + "）", true);
                        JObject envelope = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                        LogHelper.Log("AI session=" + call["callSessionId"] + " epoch=" + streamEpoch + " phase=ticket_response http_status=" + status + " code=" + envelope["err_code"] + " recording_state=" + ((envelope["data"] as JObject)?["recordingState"]));
                        // The code is taken from err_code or else error_code. Retryable comes from
                        // data.retryable, then the top-level retryable, and otherwise is false
                        // only for the listed codes. So err_code "forbidden" with no flag is
                        // final, while any other code with no flag is retried.
                        if ((bool?)envelope["success"] == false)
                            throw new AiFailure(
                                (string)(envelope["err_code"] ?? envelope["error_code"]) ?? "AI_TICKET_FAILED",
                                (string)envelope["message"] ?? "辅助取票失败",
                                (bool?)((envelope["data"] as JObject)?["retryable"]) ?? (bool?)envelope["retryable"] ?? !new[] { "AI_DISABLED", "AI_CALL_ENDED", "AI_CALL_STATE_INVALID", "1", "unauthorized", "forbidden" }.Contains((string)(envelope["err_code"] ?? envelope["error_code"]))
                            );
                        // Some replies carry the ticket in "data" and others at the top level, so
                        // the whole envelope is used when "data" is missing or null.
                        data = envelope["data"] as JObject ?? envelope;
                    }
                    attempt.Token.ThrowIfCancellationRequested(); recordings.AiCallSnapshot((string)call["callSessionId"], context);
                    // The socket URL is built by NormalizeSocketUrl from the context's baseUrl and
                    // socketUrl.
                    var baseUrl = new Uri(RecordingManager.NormalizeSocketUrl((string)context["baseUrl"], (string)context["socketUrl"]));
                    phase = "connecting"; LogHelper.Log("AI session=" + call["callSessionId"] + " epoch=" + streamEpoch + " phase=connecting protocol=pad.call-ai socket_url=" + baseUrl);
                    var clientSocket = socket as ClientWebSocket;
                    // Only a ClientWebSocket is connected here; any other WebSocket from
                    // socketFactory is used as it is.
                    if (clientSocket != null) await connect(clientSocket, baseUrl, attempt.Token).ConfigureAwait(false);

                    attempt.Token.ThrowIfCancellationRequested(); recordings.AiCallSnapshot((string)call["callSessionId"], context);
                    // The first message is text and carries the ticket; binary audio frames follow
                    // only after this send.
                    var startBytes = Encoding.UTF8.GetBytes(new JObject { ["type"] = "pad.call-ai.start", ["ticket"] = data["ticket"] }.ToString(Formatting.None));
                    await socket.SendAsync(new ArraySegment<byte>(startBytes), WebSocketMessageType.Text, true, attempt.Token).ConfigureAwait(false);

                    // The receiver starts before capture, so events sent right after the start
                    // message are read.
                    Task receiver = Receive(socket, call, context, streamEpoch, attempt.Token);
                    Task sender = null;
                    DateTime lastAudio = now();
                    // Streaming has no overall deadline; only the 10-second no-audio rule and the
                    // 15-second limit per frame send apply.
                    attempt.CancelAfter(Timeout.Infinite);
                    try {
                        // stopCapture is set before phase becomes "streaming". The outer finally
                        // calls it, and if it throws, captureBlocked is set and
                        // CAPTURE_STOP_FAILED replaces any exception already in flight.
                        phase = "capture_start"; recordings.AiCallSnapshot((string)call["callSessionId"], context); LogHelper.Log("AI session=" + call["callSessionId"] + " epoch=" + streamEpoch + " phase=capture_start generation=" + generation); stopCapture = capture(channel, generation, enqueue); phase = "streaming";
                        sender = Task.Run(async () => {
                            uint seq = 0; DateTime lastLog = now(); var pcmBuffer = new List<byte>();
                            while (true) {
                                attempt.Token.ThrowIfCancellationRequested();
                                if (queue.IsAddingCompleted) throw new AiFailure("CAPTURE_BACKPRESSURE", "实时音频积压", true);
                                byte[] pcm;
                                // TryTake waits up to 1000 ms. Zero-filled buffers still count as
                                // audio; only 10 seconds with no buffer at all fails the attempt.
                                if (!queue.TryTake(out pcm, 1000, attempt.Token)) { if ((now() - lastAudio).TotalSeconds >= 10) throw new AiFailure("CAPTURE_NO_DATA", "SDK连续10秒未返回音频数据（有别于正常静音）", true); continue; }
                                // A buffer with any nonzero byte adds its whole length to
                                // nonSilentBytes, which is used only in logs.
                                lastAudio = now(); receivedBytes += pcm.Length; if (pcm.Any(x => x != 0)) nonSilentBytes += pcm.Length; pcmBuffer.AddRange(pcm);
                                while (pcmBuffer.Count >= 1600) {
                                    // Each frame is 1605 bytes: a leading byte 1, the sequence
                                    // number as 4 bytes in BitConverter order, then 1600 PCM
                                    // bytes. For example, two 1000-byte buffers give one frame
                                    // with seq 0 after the second, leaving 400 bytes for the next.
                                    var frame = new byte[1605]; frame[0] = 1; Buffer.BlockCopy(BitConverter.GetBytes(seq++), 0, frame, 1, 4); pcmBuffer.CopyTo(0, frame, 5, 1600); pcmBuffer.RemoveRange(0, 1600);
                                    // Each frame send gets its own 15-second limit, linked to the
                                    // attempt token.
                                    using (var chunk = CancellationTokenSource.CreateLinkedTokenSource(attempt.Token)) { chunk.CancelAfter(TimeSpan.FromSeconds(15)); await socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, chunk.Token).ConfigureAwait(false); }
                                    sentBytes += 1600;
                                }
                                // The progress log is checked only after a buffer arrives and is
                                // written at most once per 30 seconds.
                                if ((now() - lastLog).TotalSeconds >= 30) { lastLog = now(); LogHelper.Log("AI session=" + call["callSessionId"] + " epoch=" + streamEpoch + " phase=streaming received_bytes=" + receivedBytes + " sent_bytes=" + sentBytes + " nonsilent_bytes=" + nonSilentBytes); }
                            }
                        }, attempt.Token);
                        Task done = await Task.WhenAny(sender, receiver).ConfigureAwait(false);
                        // WhenAny returns the first task to finish; awaiting it rethrows that
                        // task's failure as the attempt's result.
                        await done;
                    }
                    finally {
                        // Cancelling and aborting unblocks the other task. Its exception is
                        // swallowed so it cannot replace the first one.
                        attempt.Cancel(); socket.Abort();
                        if (sender != null) { try { await sender.ConfigureAwait(false); } catch (Exception) { } }
                        try { await receiver.ConfigureAwait(false); } catch (Exception) { }
                    }
                }
                finally { attempt.Cancel(); if (stopCapture != null) { try { stopCapture(); } catch (Exception) { captureBlocked = true; throw new AiFailure("CAPTURE_STOP_FAILED", "旧采集未确认停止，请重启程序后再开启辅助", false); } } LogHelper.Log("AI session=" + call["callSessionId"] + " epoch=" + streamEpoch + " phase=" + phase + " received_bytes=" + receivedBytes + " sent_bytes=" + sentBytes + " nonsilent_bytes=" + nonSilentBytes); }
            }
        }
        /// <summary>
        /// Reads whole messages, parses each as JSON, fails on error events, publishes "listening"
        /// on asr.ready and forwards every message through Publish.
        /// </summary>
        private async Task Receive(WebSocket socket, JObject call, JObject context, string streamEpoch, CancellationToken token) {
            var buffer = new byte[65536];
            while (true) {
                int length = 0; WebSocketReceiveResult result;
                // Fragments are appended to the buffer until EndOfMessage, so a message must stay
                // shorter than 65536 bytes. A close for policy violation, protocol error or
                // invalid message type is final; any other close status is retryable.
                do { result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), token).ConfigureAwait(false); if (result.MessageType == WebSocketMessageType.Close) { LogHelper.Log("AI session=" + call["callSessionId"] + " phase=remote_close status=" + result.CloseStatus); bool policy = result.CloseStatus == WebSocketCloseStatus.PolicyViolation || result.CloseStatus == WebSocketCloseStatus.ProtocolError || result.CloseStatus == WebSocketCloseStatus.InvalidMessageType; throw new AiFailure("AI_REMOTE_CLOSED", policy ? "识别连接被策略或协议拒绝，请检查权限、配置及客户端版本" : "识别连接关闭：" + result.CloseStatus, !policy); } length += result.Count; if (length == buffer.Length) throw new AiFailure("AI_EVENT_TOO_LARGE", "识别事件过长", false); } while (!result.EndOfMessage);
                // A missing code or message gets a default, and a missing retryable flag counts as
                // true.
                var message = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, length)); token.ThrowIfCancellationRequested(); recordings.EnsureContext(context); if ((string)message["event"] == "error") { string code = (string)message["code"] ?? "AI_UPSTREAM_ERROR", text = (string)message["message"] ?? "识别服务异常"; throw new AiFailure(code, text, (bool?)message["retryable"] ?? true); }
                if ((string)message["event"] == "asr.ready") Status(call, context, streamEpoch, "callAi.changed", "listening", "持续监测中", null, true);
                Publish(call, context, streamEpoch, message);
            }
        }
        private void Status(JObject call, JObject context, string streamEpoch, string eventName, string status, string message, string code, bool retryable) { Publish(call, context, streamEpoch, new JObject { ["event"] = eventName, ["status"] = status, ["message"] = message, ["code"] = code, ["retryable"] = retryable }); }
        /// <summary>
        /// Events are dropped unless the context is still current and streamEpoch matches epoch;
        /// callAi.ended is exempt so Stop's final event always goes out. Identifying fields from
        /// the call and context are added before changed is invoked.
        /// </summary>
        private void Publish(JObject call, JObject context, string streamEpoch, JObject data) { if ((string)data["event"] != "callAi.ended" && (!recordings.ContextIsCurrent(context) || streamEpoch != epoch)) return; data["callSessionId"] = call["callSessionId"]; data["storeId"] = call["storeId"]; data["deviceId"] = call["deviceId"]; data["phone"] = call["phone"]; data["streamEpoch"] = streamEpoch; data["apiBaseUrl"] = call["apiBaseUrl"]; data["contextVersion"] = context["contextVersion"]; changed(data); }
        /// <summary>
        /// The callback ignores other channels and generations, a null pointer and sizes outside 1
        /// to 3200 or odd. Otherwise it copies native memory into a new array and forwards it. A
        /// copy or forward error is logged only the first time per capture. If the kind 7 call
        /// fails, capture is stopped before CAPTURE_CONFIG_FAILED is thrown. The stop action keeps
        /// the callback alive up to the stop call. If stopping fails, the callback moves into
        /// retainedCallback and captureBlocked is set.
        /// </summary>
        private Action StartCapture(short channel, int generation, Action<short, uint, byte[]> received) { int callbackErrors = 0; RecordBuffer callback = (ch, user, data, size) => { if (ch != channel || (int)user != generation || size <= 0 || size > 3200 || size % 2 != 0 || data == IntPtr.Zero) return 1; try { var pcm = new byte[size]; Marshal.Copy(data, pcm, 0, size); received(ch, user, pcm); } catch (Exception) { if (Interlocked.Increment(ref callbackErrors) == 1) LogHelper.Log("AI采集回调复制失败 channel=" + channel + " generation=" + generation); } return 1; }; IntPtr pointer = Marshal.GetFunctionPointerForDelegate(callback); int result = RecordBuf(channel, 4, generation, 0, pointer); if (result < 0) throw new AiFailure("CAPTURE_START_FAILED", "SDK缓冲采集启动失败：" + result, false); Action stop = () => { int ended = RecordBuf(channel, 5, generation, 0, pointer); GC.KeepAlive(callback); if (ended < 0) { retainedCallback = callback; captureBlocked = true; throw new AiFailure("CAPTURE_STOP_FAILED", "SDK缓冲采集未能停止，请重启程序", false); } }; if (RecordBuf(channel, 7, generation, 160, pointer) < 0) { stop(); throw new AiFailure("CAPTURE_CONFIG_FAILED", "SDK采样设置失败", false); } return stop; }
        /// <summary>
        /// The current call is ignored so Refresh does not restart it, and callAi.ended reports
        /// "ended" or "stopped" by whether the call has ended. Cancelling the token makes Run exit
        /// without a failure event.
        /// </summary>
        public void Stop() { lock (gate) { if (current != null) { ignored.Add((string)current["callSessionId"]); bool ended = recordings.IsCallEnded((string)current["callSessionId"]); Status(current, streamContext, epoch, "callAi.ended", ended ? "ended" : "stopped", ended ? "通话已结束" : "辅助已停止", ended ? "CALL_ENDED" : "AI_STOPPED", false); } if (cancellation != null) cancellation.Cancel(); current = null; streamContext = null; epoch = null; cancellation = null; } }
    }
}
