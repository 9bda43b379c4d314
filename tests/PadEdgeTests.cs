/*
 * Exercises the call-AI stream through PadRig: channel events on RecordingManager create calls,
 * SetEnabled, Select, Stop and Refresh steer CallAiStream, and outcomes are read as callAi events
 * and as the binary frames the peer socket kept. Each test builds its own rig in a using
 * declaration, so its stream and server end with the test. Streaming returns a rig whose one call
 * has already reached listening.
 */
using BELROREN.FENREREN.Pad.Edge;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using Xunit;

namespace Tests
{
    public class PadEdgeTests
    {
        static PadRig Streaming(string phone = "13800138000")
        {
            var rig = new PadRig();
            // Event 4 on channel 0 with a number creates the call the stream picks up once
            // enabled.
            rig.Recordings.ChannelEvent(0, 4, phone);
            rig.Stream.SetEnabled(true);
            rig.Next("callAi.changed", "listening");
            return rig;
        }

        static void WaitFrames(PadRig rig, int count)
        {
            // Polls up to 5 s (200 × 25 ms) and returns without failing; the assertion after it
            // checks the count.
            for (int i = 0; i < 200 && rig.Socket.Frames.Count < count; i++) Thread.Sleep(25);
        }

        [Fact]
        public void OnStreamsLiveInboundCallInNumberedFrames()
        {
            using var rig = new PadRig();
            rig.Recordings.ChannelEvent(0, 3, "");
            // This call must show as channel 1 and inbound, and the connecting event must carry
            // its callSessionId.
            rig.Recordings.ChannelEvent(0, 4, "13800138000");
            rig.Stream.SetEnabled(true);

            JObject call = rig.Recordings.ActiveCalls().Single();
            Assert.Equal(1, (int)call["channel"]);
            Assert.Equal("inbound", (string)call["direction"]);
            JObject connecting = rig.Next("callAi.changed", "connecting");
            rig.Next("asr.ready");
            // The ticket from the EDI's reply must be sent in the socket's start message.
            Assert.Equal("t1", (string)JObject.Parse(rig.Socket.Start)["ticket"]);
            Assert.Equal(call["callSessionId"], connecting["callSessionId"]);
            // 50 chunks of 320 bytes make 16000 bytes, exactly ten 1600-byte frames.
            for (int i = 0; i < 50; i++) rig.Pcm(320);
            WaitFrames(rig, 10);
            Assert.Equal(Enumerable.Range(0, 10), rig.Socket.Frames.Select(f => (int)BitConverter.ToUInt32(f, 1)));
            // Each frame is 1605 bytes: a type byte of 1, a 4-byte sequence number counting from
            // 0, then 1600 audio bytes.
            Assert.All(rig.Socket.Frames, f => { Assert.Equal(1605, f.Length); Assert.Equal(1, f[0]); });
            // A server event must be passed on tagged with the call's session id, the stream epoch
            // of its connecting event and context version 1.
            rig.Socket.Push("{\"event\":\"asr.partial\",\"seq\":9}");
            JObject partial = rig.Next("asr.partial");
            Assert.Equal(call["callSessionId"], partial["callSessionId"]);
            Assert.Equal(connecting["streamEpoch"], partial["streamEpoch"]);
            Assert.Equal(1, (int)partial["contextVersion"]);
        }

        [Fact]
        public void SelectingSecondCallStopsFirstAndStreamsSecond()
        {
            using var rig = Streaming();
            // Event 106 on channel 1 adds a second active call at index 1.
            rig.Recordings.ChannelEvent(1, 106, "13900139000");
            string second = (string)rig.Recordings.ActiveCalls()[1]["callSessionId"];

            // Selecting it must end the first stream as stopped before the second reaches
            // listening.
            rig.Stream.Select(second);

            Assert.Equal("stopped", (string)rig.Next("callAi.ended")["status"]);
            Assert.Equal(second, (string)rig.Next("callAi.changed", "listening")["callSessionId"]);
        }

        [Fact]
        public void StopAndOffEndTheStreamWithoutRestart()
        {
            using var rig = Streaming();
            rig.Stream.Stop();
            Assert.Equal("stopped", (string)rig.Next("callAi.ended")["status"]);
            // A Refresh after Stop must not restart the same call, while a new call on channel 1
            // does connect.
            rig.Stream.Refresh();
            rig.Recordings.ChannelEvent(1, 4, "13900139000");
            rig.Stream.Refresh();
            Assert.Equal("13900139000", (string)rig.Next("callAi.changed", "connecting")["phone"]);
            rig.Stream.SetEnabled(false);
            Assert.Equal("stopped", (string)rig.Next("callAi.ended")["status"]);
            // After SetEnabled(false), Refresh must raise nothing within 500 ms.
            rig.Stream.Refresh();
            Assert.False(rig.Events.TryTake(out _, 500));
        }

        [Fact]
        public void HangingUpWhileStreamingEndsTheStream()
        {
            using var rig = Streaming();
            // Event 2 on channel 0 ends the call; the stream reports it at the next Refresh with
            // code CALL_ENDED.
            rig.Recordings.ChannelEvent(0, 2, "");
            rig.Stream.Refresh();
            JObject ended = rig.Next("callAi.ended");
            Assert.Equal("ended", (string)ended["status"]);
            Assert.Equal("CALL_ENDED", (string)ended["code"]);
        }

        [Fact]
        public void ServerDownRetriesUntilItIsUp()
        {
            // The EDI listener exists but is not started, so requests fail as a network error
            // until Start is called.
            using var rig = new PadRig(serverUp: false);
            rig.Recordings.ChannelEvent(0, 4, "13800138000");
            rig.Stream.SetEnabled(true);
            Assert.Equal("AI_NETWORK_ERROR", (string)rig.Next("callAi.changed", "retrying")["code"]);
            rig.Edi.Start();
            rig.Next("callAi.changed", "listening");
        }

        [Fact]
        public void OffHookCallIsNotStreamedUntilItDials()
        {
            using var rig = new PadRig();
            // Event 1 gives a call of unknown direction that raises no event; event 20 with a
            // number then lets it stream.
            rig.Recordings.ChannelEvent(0, 1, "");
            rig.Stream.SetEnabled(true);
            Assert.Equal("unknown", (string)rig.Recordings.ActiveCalls().Single()["direction"]);
            Assert.False(rig.Events.TryTake(out _, 300));
            rig.Recordings.ChannelEvent(0, 20, "13700137000");
            rig.Stream.Refresh();
            Assert.Equal("13700137000", (string)rig.Next("callAi.changed", "listening")["phone"]);
        }

        [Theory]
        [InlineData(401, "", "AI_UNAUTHORIZED", false)]
        [InlineData(404, "", "AI_ENDPOINT_UNAVAILABLE", false)]
        [InlineData(502, "", "AI_HTTP_502", true)]
        [InlineData(200, "{\"success\":false,\"err_code\":\"AI_BUSY\",\"data\":{\"retryable\":false}}", "AI_BUSY", false)]
        [InlineData(200, "{\"success\":false,\"err_code\":\"AI_DISABLED\"}", "AI_DISABLED", false)]
        [InlineData(200, "{\"success\":false,\"err_code\":\"AI_BUSY\"}", "AI_BUSY", true)]
        public void TicketRepliesFailFinallyOrRetry(int status, string body, string code, bool retryable)
        {
            // By the rows: 401 and 404 fail for good and 502 retries; a 200 reply with success
            // false passes on its err_code, failing for good when data.retryable is false or for
            // AI_DISABLED, and retrying for AI_BUSY without data.
            using var rig = new PadRig();
            rig.Edi.TicketStatus = status;
            rig.Edi.TicketBody = body;
            rig.Recordings.ChannelEvent(0, 4, "13800138000");
            rig.Stream.SetEnabled(true);
            JObject failure = rig.Next("callAi.changed", retryable ? "retrying" : "failed");
            Assert.Equal(code, (string)failure["code"]);
        }

        [Theory]
        [InlineData("Pending", "AI_CALL_NOT_READY", true)]
        [InlineData("Ready", "AI_CALL_ENDED", false)]
        [InlineData("Archived", "AI_CALL_STATE_INVALID", false)]
        public void RecordingStateDecidesWhetherToStream(string state, string code, bool retryable)
        {
            using var rig = new PadRig();
            // Pending retries while Ready and Archived fail for good, each with its own code.
            rig.Edi.RecordingState = state;
            rig.Recordings.ChannelEvent(0, 4, "13800138000");
            rig.Stream.SetEnabled(true);
            Assert.Equal(code, (string)rig.Next("callAi.changed", retryable ? "retrying" : "failed")["code"]);
        }

        [Fact]
        public void OnlyWholeSampleChunksAreFramedAndRemaindersWait()
        {
            using var rig = Streaming();
            // The 1599- and 3202-byte chunks must add no frame; the 3200 and 1000 bytes that
            // follow give two 1600-byte frames with 1000 bytes left over.
            rig.Pcm(1599);
            rig.Pcm(3202);
            rig.Pcm(3200);
            rig.Pcm(1000);
            WaitFrames(rig, 2);
            // Extra wait so a late third frame would show up before the count is checked.
            Thread.Sleep(300);
            Assert.Equal(2, rig.Socket.Frames.Count);
            // 600 bytes of value 2 join the 1000 leftover bytes of value 1, so the third frame has
            // sequence 2, first audio byte (index 5) 1 and last (index 1604) 2.
            rig.Pcm(600, 2);
            WaitFrames(rig, 3);
            byte[] third = rig.Socket.Frames[2];
            Assert.Equal(2u, BitConverter.ToUInt32(third, 1));
            Assert.Equal(1, third[5]);
            Assert.Equal(2, third[1604]);
        }

        [Theory]
        [InlineData(WebSocketCloseStatus.PolicyViolation, false)]
        [InlineData(WebSocketCloseStatus.EndpointUnavailable, true)]
        public void RemoteCloseIsFinalOnlyForPolicyOrProtocol(WebSocketCloseStatus status, bool retryable)
        {
            using var rig = Streaming();
            rig.Socket.PushClose(status);
            // PolicyViolation must fail for good and EndpointUnavailable retry, both as
            // AI_REMOTE_CLOSED.
            Assert.Equal("AI_REMOTE_CLOSED", (string)rig.Next("callAi.changed", retryable ? "retrying" : "failed")["code"]);
        }

        [Fact]
        public void TenSecondsWithoutAudioIsRetried()
        {
            using var rig = Streaming();
            // The empty chunk only waits for capture to start; the clock then moves 11 s, past ten
            // seconds without audio.
            rig.Pcm(0);
            rig.Now = rig.Now.AddSeconds(11);
            Assert.Equal("CAPTURE_NO_DATA", (string)rig.Next("callAi.changed", "retrying")["code"]);
        }

        [Fact]
        public void AudioBackingUpIsRetried()
        {
            using var rig = Streaming();
            // With sends blocked, 260 frames of 1600 bytes pile up and the stream must give up
            // with a retry.
            rig.Socket.SendOpen.Reset();
            for (int i = 0; i < 260; i++) rig.Pcm(1600);
            rig.Socket.SendOpen.Set();
            Assert.Equal("CAPTURE_BACKPRESSURE", (string)rig.Next("callAi.changed", "retrying")["code"]);
        }

        [Fact]
        public void LoginChangeMidStreamEndsItAndDropsLateEvents()
        {
            using var rig = Streaming();
            // Kept so the old socket can still be driven after the stream moves on.
            PeerSocket socket = rig.Socket;
            // Only the store id changes, which is enough to end the stream at the next Refresh.
            rig.Recordings.Login(rig.Edi.BaseUrl, "pad/call-ai/stream", "token", "store-2", "pad-1");
            rig.Stream.Refresh();
            Assert.Equal("stopped", (string)rig.Next("callAi.ended")["status"]);
            // Events from the old socket after the stream has ended must not be passed on.
            socket.Push("{\"event\":\"asr.partial\",\"seq\":9}");
            Assert.False(rig.Events.TryTake(out _, 300));
        }

        [Fact]
        public void SocketUrlIsMadeAbsoluteWebsocketUrl()
        {
            // A relative path is joined to the base with http turned into ws; an absolute https
            // URL becomes wss; ftp throws.
            Assert.Equal("ws://127.0.0.1:5080/pad/call-ai/stream", RecordingManager.NormalizeSocketUrl("http://127.0.0.1:5080/", "pad/call-ai/stream"));
            Assert.Equal("wss://edi.example/ai", RecordingManager.NormalizeSocketUrl("http://127.0.0.1:5080/", "https://edi.example/ai"));
            Assert.ThrowsAny<Exception>(() => RecordingManager.NormalizeSocketUrl("http://127.0.0.1:5080/", "ftp://edi.example/ai"));
            using var rig = new PadRig();
            // A malformed socket URL must fail the stream for good with AI_SOCKET_CONFIG_INVALID.
            rig.Recordings.Login(rig.Edi.BaseUrl, "http://[bad", "token", "store-1", "pad-1");
            rig.Recordings.ChannelEvent(0, 4, "13800138000");
            rig.Stream.SetEnabled(true);
            Assert.Equal("AI_SOCKET_CONFIG_INVALID", (string)rig.Next("callAi.changed", "failed")["code"]);
        }

        [Fact]
        public void CallsMatchOnlyTheLoginTheyWereMadeUnder()
        {
            using var rig = new PadRig();
            rig.Recordings.ChannelEvent(0, 4, "13800138000");
            JObject call = rig.Recordings.ActiveCalls().Single();
            Assert.True(RecordingManager.MatchesContext(call, rig.Recordings.LoginSnapshot()));
            // Only the base URL changes, and the call must no longer match the new login snapshot.
            rig.Recordings.Login("http://127.0.0.1:1/", "pad/call-ai/stream", "token", "store-1", "pad-1");
            Assert.False(RecordingManager.MatchesContext(call, rig.Recordings.LoginSnapshot()));
        }
    }
}
