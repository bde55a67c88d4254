// Stand-in for the portal's voice signalling socket (/app/api/voice): one in-memory room; the server
// answers each offer itself and passes candidates on to the other peers.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Backend;

public static class VoiceRoute
{
    sealed class Peer(string name, WebSocket socket)
    {
        public string Name => name;
        readonly SemaphoreSlim gate = new(1, 1);
        /// <summary>One send at a time per socket; a dropped peer is left to its own loop to remove.</summary>
        public async Task Send(JsonNode message)
        {
            await gate.WaitAsync();
            try { await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (WebSocketException) { }
            finally { gate.Release(); }
        }
    }
    static readonly List<Peer> Room = [];

    /// <summary>Called once the session is checked: joins the room until the socket closes.</summary>
    public static async Task Handle(HttpListenerContext ctx, string player)
    {
        if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); return; }
        using var socket = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        var me = new Peer(player, socket);
        lock (Room) Room.Add(me);
        await SendPeers();
        try
        {
            while (await Receive(socket) is { } text)
            {
                var message = JsonNode.Parse(text)!.AsObject();
                switch ((string?)message["type"])
                {
                    case "offer": await me.Send(new JsonObject { ["type"] = "answer", ["sdp"] = Answer((string?)message["sdp"] ?? "") }); break;
                    case "candidate":
                        message["from"] = player;
                        Peer[] others; lock (Room) others = Room.Where(p => p != me).ToArray();
                        foreach (var p in others) await p.Send(message.DeepClone());
                        break;
                }
            }
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or System.Text.Json.JsonException or InvalidOperationException) { }
        finally { lock (Room) Room.Remove(me); await SendPeers(); }
    }

    static async Task<string?> Receive(WebSocket socket)
    {
        var buffer = new byte[16384]; using var text = new MemoryStream();
        WebSocketReceiveResult r;
        do { r = await socket.ReceiveAsync(buffer, CancellationToken.None); text.Write(buffer, 0, r.Count); } while (!r.EndOfMessage);
        return r.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(text.ToArray());
    }

    static async Task SendPeers()
    {
        Peer[] all; lock (Room) all = [.. Room];
        var names = new JsonArray([.. all.Select(p => (JsonNode?)p.Name)]);
        foreach (var p in all) await p.Send(new JsonObject { ["type"] = "peers", ["peers"] = names.DeepClone() });
    }

    /// <summary>
    /// The offer's session and audio section under a new origin line, with the direction mirrored
    /// (sendonly ⇄ recvonly); other m-sections are left out.
    /// </summary>
    static string Answer(string offer)
    {
        var lines = offer.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var session = lines.TakeWhile(l => !l.StartsWith("m="));
        var audio = lines.SkipWhile(l => !l.StartsWith("m=audio ")).TakeWhile((l, i) => i == 0 || !l.StartsWith("m="));
        return string.Concat(session.Concat(audio).Select(l => l switch
        {
            "a=sendonly" => "a=recvonly",
            "a=recvonly" => "a=sendonly",
            _ when l.StartsWith("o=") => $"o=- {Random.Shared.Next()} 1 IN IP4 127.0.0.1",
            _ => l,
        } + "\r\n"));
    }
}
