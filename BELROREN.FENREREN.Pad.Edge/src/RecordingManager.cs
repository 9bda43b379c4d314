/*
 * Tracks calls on the USB phone box and reports them to the EDI server under the current login.
 * OpenDevice routes native channel events to ChannelEvent, which opens, updates and ends call
 * records under the lock that also guards the login. Each Login bumps a version that callers
 * capture with LoginSnapshot and check with EnsureContext, so work begun under an older login
 * fails.
 */
using BELROREN.FENREREN.Book.Winform.CCSDK;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BELROREN.FENREREN.Pad.Edge {
    /// <summary>
    /// Holds the login context and the calls on the phone box, and syncs a call with the EDI server.
    /// </summary>
    public sealed class RecordingManager {
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int ProcEventCallback(short channel, int user, int type, int handle, int result, int param, IntPtr data, IntPtr dataEx);
        private readonly object gate = new object();
        private readonly Dictionary<short, JObject> channelCalls = new Dictionary<short, JObject>();
        private readonly List<JObject> activeCalls = new List<JObject>();
        private readonly HashSet<string> endedCalls = new HashSet<string>();
        /// <summary>
        /// Every call ever started, by session id, kept after it ends so SynchronizeForAi can still
        /// report it.
        /// </summary>
        private readonly Dictionary<string, JObject> calls = new Dictionary<string, JObject>();
        private JObject login; private long contextVersion; private ProcEventCallback procEvent;

        /// <summary>
        /// Every login change raises contextVersion, so snapshots taken before it stop being current.
        /// </summary>
        public void Login(string baseUrl, string socketUrl, string token, string storeId, string deviceId) {
            string socketError = null;
            // Only validates: the normalised URL is discarded, socketUrl is stored as given and an
            // error message lands in socketError.
            try { NormalizeSocketUrl(baseUrl, socketUrl); } catch (Exception ex) { socketError = ex.Message; }
            lock (gate) login = new JObject { ["baseUrl"] = baseUrl, ["socketUrl"] = socketUrl, ["token"] = token, ["storeId"] = storeId, ["deviceId"] = deviceId, ["contextVersion"] = ++contextVersion, ["socketError"] = socketError == null ? JValue.CreateNull() : new JValue(socketError) };
        }
        public JObject LoginSnapshot() { lock (gate) return (JObject)login?.DeepClone(); }
        /// <summary>
        /// A null context or no login counts as stale; a snapshot taken at version 2 fails once
        /// another Login sets 3.
        /// </summary>
        public bool ContextIsCurrent(JObject context) { lock (gate) return context != null && login != null && (long)context["contextVersion"] == (long)login["contextVersion"]; }
        public void EnsureContext(JObject context) { if (!ContextIsCurrent(context)) throw new InvalidOperationException("登录已变更"); }

        /// <summary>
        /// Opens the phone box as the booking desk does and registers the event callback on every channel.
        /// </summary>
        public bool OpenDevice() {
            // A zero result from QNV_OpenDevice or a channel count of 0 or less is failure, and no
            // callback is registered.
            if (BriSDKLib.QNV_OpenDevice(0, 0, "") == 0 || BriSDKLib.QNV_DevInfo(0, 7) <= 0) { LogHelper.Log("打开设备失败"); return false; }
            // Kept in a field so the delegate stays alive while the library holds its pointer;
            // copies 599 of 600 bytes so the last stays 0, then drops NUL padding.
            procEvent = (channel, user, type, handle, result, param, data, dataEx) => { var text = new byte[600]; Marshal.Copy(data, text, 0, 599); ChannelEvent(channel, type, Encoding.ASCII.GetString(text).Replace("\0", string.Empty)); return 1; };
            for (short i = 0; i < BriSDKLib.QNV_DevInfo(0, 7); i++) BriSDKLib.QNV_Event(i, 32, 0, Marshal.GetFunctionPointerForDelegate(procEvent), new StringBuilder(0), 0);
            LogHelper.Log("已打开设备");
            return true;
        }
        public void CloseDevice() { BriSDKLib.QNV_CloseDevice(255, 0); }

        /// <summary>
        /// Turns a channel event into calls: 3 and 4 inbound (4 with the caller's number), 20 and 106
        /// outbound with the dialled number, 1 on an idle channel a call of unknown direction; 2, 5
        /// and 17 end the channel's call.
        /// </summary>
        public void ChannelEvent(short channel, int type, string text) {
            lock (gate) {
                JObject call; channelCalls.TryGetValue(channel, out call);
                switch (type) {
                    // Type 1 opens a call of unknown direction only on an idle channel; a later 3,
                    // 4, 20 or 106 sets the direction on that same call.
                    case 1: if (call == null) StartCall(channel, "unknown"); break;
                    case 3: case 4: call = call ?? StartCall(channel, "inbound"); call["direction"] = "inbound"; if (type == 4) call["phone"] = text; break;
                    case 20: case 106: call = call ?? StartCall(channel, "outbound"); call["direction"] = "outbound"; call["phone"] = text; break;
                    case 2: case 5: case 17: if (call != null) { channelCalls.Remove(channel); activeCalls.Remove(call); endedCalls.Add((string)call["callSessionId"]); } break;
                }
            }
        }
        private JObject StartCall(short channel, string direction) {
            // Runs under gate. channel is stored 1-based, so device channel 0 sends 1; login
            // fields are copied now, null before any Login.
            var call = new JObject { ["callSessionId"] = Guid.NewGuid().ToString("N"), ["channel"] = channel + 1, ["direction"] = direction, ["phone"] = null, ["nativeOwned"] = true, ["deviceId"] = login?["deviceId"], ["storeId"] = login?["storeId"], ["apiBaseUrl"] = login?["baseUrl"] };
            channelCalls[channel] = call; activeCalls.Add(call); calls[(string)call["callSessionId"]] = call;
            return call;
        }
        public JObject[] ActiveCalls() { lock (gate) return activeCalls.Select(call => (JObject)call.DeepClone()).ToArray(); }
        public bool IsCallEnded(string sid) { lock (gate) return endedCalls.Contains(sid); }
        public JObject AiCallSnapshot(string sid, JObject context) {
            lock (gate) {
                // Throws 通话已结束 before checking the login when sid is no longer active;
                // EnsureContext re-enters gate, which Monitor allows on the same thread.
                JObject call = activeCalls.FirstOrDefault(c => (string)c["callSessionId"] == sid);
                if (call == null) throw new InvalidOperationException("通话已结束");
                EnsureContext(context);
                return (JObject)call.DeepClone();
            }
        }

        public static bool MatchesContext(JObject call, JObject context) { return (string)call["storeId"] == (string)context["storeId"] && (string)call["apiBaseUrl"] == (string)context["baseUrl"]; }

        /// <summary>
        /// The assist websocket's absolute URL: a relative socketUrl is resolved against baseUrl,
        /// http becomes ws and https wss.
        /// </summary>
        public static string NormalizeSocketUrl(string baseUrl, string socketUrl) {
            Uri uri;
            // A relative or file-scheme socketUrl is resolved against baseUrl: under a base ending
            // in /api/, pad/stream lands below /api/ while /pad/stream replaces the whole path; a
            // rooted path can parse as a file URI, hence IsFile.
            if (!Uri.TryCreate(socketUrl, UriKind.Absolute, out uri) || uri.IsFile) uri = new Uri(new Uri(baseUrl, UriKind.Absolute), socketUrl);
            switch (uri.Scheme) {
                case "ws": case "wss": return uri.AbsoluteUri;
                // Keeps all text after the scheme name, so only http or https is swapped for ws or
                // wss; other schemes throw.
                case "http": return "ws" + uri.AbsoluteUri.Substring(4);
                case "https": return "wss" + uri.AbsoluteUri.Substring(5);
                default: throw new UriFormatException("不是有效的辅助连接地址：" + socketUrl);
            }
        }

        public HttpClient CreateClient(JObject context) {
            // Trimming and adding one slash makes relative paths such as pad/call-recordings/sync
            // append to the base path instead of replacing its last segment; the caller disposes
            // the client.
            var client = new HttpClient { BaseAddress = new Uri(((string)context["baseUrl"]).TrimEnd('/') + "/") };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)context["token"]);
            return client;
        }

        /// <summary>
        /// Posts the call and whether it is still live to the EDI, and answers the reply's data
        /// object, which holds recordingState.
        /// </summary>
        public async Task<JObject> SynchronizeForAi(string sid, JObject context, CancellationToken token) {
            JObject call; bool live;
            // An unknown sid gives an empty call, so the body posts null fields with live true.
            lock (gate) { live = !endedCalls.Contains(sid); calls.TryGetValue(sid, out call); call = (JObject)call?.DeepClone() ?? new JObject(); }
            var body = new JObject { ["callSessionId"] = sid, ["deviceId"] = call["deviceId"], ["storeId"] = call["storeId"], ["phone"] = call["phone"], ["direction"] = call["direction"], ["channel"] = call["channel"], ["live"] = live };
            using (var client = CreateClient(context))
            using (var response = await client.PostAsync("pad/call-recordings/sync", new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"), token).ConfigureAwait(false)) {
                // Checked once the reply arrives, before the status code: a login change during
                // the request throws and the reply is discarded.
                EnsureContext(context);
                response.EnsureSuccessStatusCode();
                JObject envelope = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // Only an explicit success of false fails; a missing field passes, and missing or
                // non-object data yields an empty object.
                if ((bool?)envelope["success"] == false) throw new HttpRequestException((string)envelope["message"] ?? "通话同步失败");
                return envelope["data"] as JObject ?? new JObject();
            }
        }
    }
}
