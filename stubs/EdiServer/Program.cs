// Stand-in for the EDI server that the Pad client's call assist talks to. It keeps recording
// sessions, hands out one-time tickets and checks the audio frames on the assist websocket. For the
// speech recognition and LLM service behind that websocket it is only a plain stand-in: it
// recognises nothing and reports, once a second of audio, how much arrived and whether any of it
// was voiced.
// Run: dotnet run --project stubs/EdiServer -- --urls http://127.0.0.1:5080 --token dev-token
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.CreateBuilder(args).Build();
string token = app.Configuration["token"] ?? throw new ArgumentException("--token is required");
var recordings = new ConcurrentDictionary<string, string>();
var tickets = new ConcurrentDictionary<string, string>();

bool Authorized(HttpRequest request) => request.Headers.Authorization.ToString() == "Bearer " + token;

app.UseWebSockets();

app.MapPost("/pad/call-recordings/sync", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.StatusCode(401);
    var call = await JsonNode.ParseAsync(request.Body);
    string sid = (string)call["callSessionId"];
    bool live = (bool?)call["live"] ?? false;
    string state = recordings.AddOrUpdate(sid, live ? "Recording" : "Ready", (_, old) => old == "Ready" || !live ? "Ready" : "Recording");
    return Results.Json(new { success = true, data = new { recordingState = state } });
});

app.MapPost("/pad/call-ai/session-ticket", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.StatusCode(401);
    var body = await JsonNode.ParseAsync(request.Body);
    string sid = (string)body["callSessionId"];
    if (sid == null || !recordings.TryGetValue(sid, out var state) || state != "Recording")
        return Results.Json(new { success = false, err_code = "AI_CALL_ENDED", message = "录音会话未在录音" });
    string ticket = Guid.NewGuid().ToString("N");
    tickets[ticket] = sid;
    return Results.Json(new { success = true, data = new { ticket } });
});

app.Map("/pad/call-ai/stream", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[65536];

    async Task Send(object message) => await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
    async Task Fail(string code, string message, WebSocketCloseStatus status)
    {
        await Send(new { @event = "error", code, message, retryable = false });
        await socket.CloseAsync(status, code, CancellationToken.None);
    }
    async Task<(WebSocketMessageType type, int length)> Receive()
    {
        int length = 0;
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), CancellationToken.None);
            length += result.Count;
        } while (!result.EndOfMessage && length < buffer.Length);
        return (result.MessageType, length);
    }

    var (type, count) = await Receive();
    string ticket = null;
    if (type == WebSocketMessageType.Text)
    {
        try
        {
            var start = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, count));
            if ((string)start["type"] == "pad.call-ai.start") ticket = (string)start["ticket"];
        }
        catch (JsonException) { }
    }
    if (ticket == null || !tickets.TryRemove(ticket, out _))
    {
        await Fail("AI_TICKET_INVALID", "票据无效或已使用", WebSocketCloseStatus.PolicyViolation);
        return;
    }
    await Send(new { @event = "asr.ready" });

    uint expected = 0;
    long bytes = 0;
    bool voiced = false;
    while (true)
    {
        (type, count) = await Receive();
        if (type == WebSocketMessageType.Close)
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            return;
        }
        if (type != WebSocketMessageType.Binary || count != 1605 || buffer[0] != 1 || BitConverter.ToUInt32(buffer, 1) != expected)
        {
            await Fail("AI_FRAME_INVALID", "音频帧须为1605字节、类型1且序号从0递增，收到序号" + (count >= 5 ? BitConverter.ToUInt32(buffer, 1) : 0) + "，应为" + expected, WebSocketCloseStatus.ProtocolError);
            return;
        }
        bytes += 1600;
        voiced |= buffer.Skip(5).Take(1600).Any(b => b != 0);
        if (++expected % 10 == 0)
        {
            await Send(new { @event = "asr.partial", seq = expected - 1, bytes, voiced });
            voiced = false;
        }
    }
});

app.Run();
