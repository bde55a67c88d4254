/*
 * Runs VoiceClient against the portal's voice WebSocket, sharing the "portal" fixture with the
 * portal tests. Each test connects a client with a session cookie and then polls its State, Peers
 * or Source as the server pushes changes.
 */
using System.Net.WebSockets;
using System.Text;
using CalreZa;
using Xunit;

[Collection("portal")]
public class VoiceTests(PortalFixture portal)
{
    /// <summary>
    /// Polls every 50 ms up to 100 times, about five seconds, then asserts once more so a timeout
    /// fails the test.
    /// </summary>
    static async Task Until(Func<bool> ok) { for (var i = 0; i < 100 && !ok(); i++) await Task.Delay(50); Assert.True(ok()); }

    [Fact]
    public async Task ConnectAppliesTheAnswerAndFollowsThePeerList()
    {
        await using var me = new VoiceClient(new ApiService(portal.Cookie));
        await me.Connect();
        Assert.Equal("Đang kết nối", me.State);
        // The server's peer list must include this client itself once connected.
        await Until(() => me.Peers.Count == 1);
        await using (var other = new VoiceClient(new ApiService(await portal.SignIn())))
        {
            await other.Connect();
            // Both clients must see the same two-peer list in the same order.
            await Until(() => me.Peers.Count == 2 && other.Peers.SequenceEqual(me.Peers));
        }
        // Disposing the other client must drop the list back to one peer.
        await Until(() => me.Peers.Count == 1);
    }

    [Fact]
    public async Task PushToTalkResumesAndPausesTheMicrophone()
    {
        await using var me = new VoiceClient(new ApiService(portal.Cookie));
        await me.Connect();
        // The microphone source starts paused until push-to-talk.
        Assert.True(me.Source!.IsAudioSourcePaused());
        me.Talk(true);
        Assert.False(me.Source.IsAudioSourcePaused());
        me.Talk(false);
        Assert.True(me.Source.IsAudioSourcePaused());
    }

    [Fact]
    public async Task APeersCandidateConnects()
    {
        await using var me = new VoiceClient(new ApiService(portal.Cookie));
        await me.Connect();
        using var peer = new ClientWebSocket();
        peer.Options.SetRequestHeader("Cookie", await portal.SignIn());
        await peer.ConnectAsync(new Uri("ws" + portal.Origin[4..] + "/app/api/voice"), default);
        // A second signed-in socket sends a loopback host candidate, as a peer would.
        var candidate = """{"type":"candidate","candidate":"candidate:1 1 udp 2130706431 127.0.0.1 50000 typ host"}""";
        await peer.SendAsync(Encoding.UTF8.GetBytes(candidate), WebSocketMessageType.Text, true, default);
        await Until(() => me.State == "Đã kết nối");
    }

    [Fact]
    public async Task AnUnsignedSessionIsRefused()
    {
        await using var me = new VoiceClient(new ApiService(""));
        await Assert.ThrowsAsync<WebSocketException>(() => me.Connect());
        // A refused connect leaves no microphone source behind.
        Assert.Null(me.Source);
    }
}
