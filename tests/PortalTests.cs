/*
 * Runs the desktop client's ApiService, Settings and UpdateService against the shared portal
 * fixture. Most tests sign in through the fixture, wrap the session cookie in an ApiService and
 * call a user route. They then read the dashboard or feed again to check what the server did.
 * Tests that kill, store, move or reskin a dino use a fresh sign-in, so the fixture's own session
 * keeps its player. The "portal" collection keeps these tests from running in parallel with each
 * other and with the voice tests. That matters because some tests change process-wide environment
 * variables or the fixture server's offered version.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalreZa;
using Xunit;

[Collection("portal")]
public class PortalTests(PortalFixture portal)
{
    /// <summary>
    /// Each call signs in again and returns a client for a separate session, so changes made
    /// through it do not touch portal.Cookie's player.
    /// </summary>
    async Task<ApiService> NewPlayer() => new(await portal.SignIn());
    /// <summary>
    /// Throws if the key is missing or its value is not an array, so a wrong response shape fails
    /// the test early.
    /// </summary>
    static JsonElement[] Items(JsonElement e, string key) => e.GetProperty(key).EnumerateArray().ToArray();
    /// <summary>
    /// Fails unless the call throws HttpRequestException, then returns its status code, which is
    /// null when no HTTP response came back.
    /// </summary>
    static async Task<HttpStatusCode?> Refused(Func<Task> call) => (await Assert.ThrowsAsync<HttpRequestException>(call)).StatusCode;

    [Fact]
    public async Task SignedInPlayerSeesTheirDinoWhereItStands()
    {
        // The fixture's cookie is a whole header value, name included, ready to send as is.
        Assert.StartsWith("connect.sid=", portal.Cookie);
        var data = await new ApiService(portal.Cookie).Dashboard();
        var p = data.GetProperty("player");
        double N(string key) => p.GetProperty(key).GetDouble();
        // ParsePlayer swaps the axes, so posY becomes X and posX becomes Y, with yaw last. The
        // true flag means the values are already centimetres, so they pass through unscaled.
        Assert.Equal(new PlayerState(N("posY"), N("posX"), N("posZ"), N("yaw")), ApiService.ParsePlayer(data, DateTimeOffset.UtcNow, true));
        Assert.Equal(10, p.GetProperty("primeConditions").GetArrayLength());
    }

    [Fact]
    public async Task GarageRestoresOnlyTheSameSpeciesStoresAndDeletes()
    {
        var api = await NewPlayer();
        var before = await api.Dashboard();
        var live = before.GetProperty("player");
        // Single requires exactly one garage dino of the live species and exactly one of another
        // species.
        var same = Items(before, "garage").Single(d => d.Text("species") == live.Text("species"));
        var other = Items(before, "garage").Single(d => d.Text("species") != live.Text("species"));
        // A restore across species is refused with 409 before the valid restore runs, so the
        // refusal leaves nothing changed.
        Assert.Equal(HttpStatusCode.Conflict, await Refused(() => api.Send($"/app/api/user/garage/{other.Text("id")}/restore", new { })));
        await api.Send($"/app/api/user/garage/{same.Text("id")}/restore", new { });
        var restored = (await api.Dashboard()).GetProperty("player");
        // The stored dino takes over where the live one stands.
        Assert.Equal((same.Text("name"), live.Text("posX")), (restored.Text("name"), restored.Text("posX")));
        // Storing takes the live dino off the field, so the dashboard player becomes JSON null.
        // After the other species is deleted, exactly one entry must be left, carrying the
        // restored dino's name.
        await api.Send("/app/api/user/garage/store", new { });
        await api.Delete($"/app/api/user/garage/{other.Text("id")}");
        var after = await api.Dashboard();
        Assert.Equal(JsonValueKind.Null, after.GetProperty("player").ValueKind);
        Assert.Equal(same.Text("name"), Items(after, "garage").Single().Text("name"));
    }

    [Fact]
    public async Task SlayEndsTheDinoAndReachesTheKillfeed()
    {
        var api = await NewPlayer();
        var species = (await api.Dashboard()).GetProperty("player").Text("species");
        await api.Send("/app/api/user/dino/kill", new { });
        Assert.Equal(JsonValueKind.Null, (await api.Dashboard()).GetProperty("player").ValueKind);
        // The single event from limit=1 is taken to be the slay just made, so the feed must list
        // the newest first.
        var last = Items(await api.Get("/app/api/killfeed?limit=1"), "events").Single();
        // A missing killer property marks a death with no player involved; the killfeed counting
        // test uses the same rule.
        Assert.False(last.TryGetProperty("killer", out _));
        Assert.Equal((species, "Slay"), (last.GetProperty("victim").Text("species"), last.Text("cause")));
        // With no live dino left, storing is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, await Refused(() => api.Send("/app/api/user/garage/store", new { })));
    }

    [Fact]
    public async Task TeleportCodeMovesTheRedeemerOnce()
    {
        // The creator uses the fixture's session and the friend a fresh one, so the teleport moves
        // a different player onto the creator.
        var (creator, friend) = (new ApiService(portal.Cookie), await NewPlayer());
        var code = (await creator.Send("/app/api/user/teleport/code", new { })).Text("code");
        Assert.Matches("^[0-9]{6}$", code);
        Assert.True((await friend.Send("/app/api/user/teleport/redeem", new { code })).Yes("teleported"));
        var a = ApiService.ParsePlayer(await creator.Dashboard(), DateTimeOffset.UtcNow, true)!;
        var b = ApiService.ParsePlayer(await friend.Dashboard(), DateTimeOffset.UtcNow, true)!;
        // Only coordinates are compared; yaw is not required to match.
        Assert.Equal((a.X, a.Y, a.Z), (b.X, b.Y, b.Z));
        // The second use reaches the caller as a 404 with the server's message.
        var again = await Assert.ThrowsAsync<HttpRequestException>(() => friend.Send("/app/api/user/teleport/redeem", new { code }));
        Assert.Equal(HttpStatusCode.NotFound, again.StatusCode);
        Assert.Contains("đã được dùng", again.Message);
    }

    [Fact]
    public async Task LeaderboardFiltersBySpeciesAndRanksByKills()
    {
        var api = new ApiService(portal.Cookie);
        // An empty species value means no filter. The first row then supplies a species known to
        // have rows, so the leaderboard must not be empty.
        var all = await api.Get("/app/api/leaderboard?species=");
        var species = Items(all, "rows")[0].Text("species");
        var rows = Items(await api.Get("/app/api/leaderboard?species=" + Uri.EscapeDataString(species)), "rows");
        Assert.Contains(species, Items(all, "species").Select(s => s.GetString()));
        // The filtered count must equal the unfiltered count for that species, so the filter
        // neither drops nor adds rows.
        Assert.Equal(Items(all, "rows").Count(r => r.Text("species") == species), rows.Length);
        Assert.All(rows, r => Assert.Equal(species, r.Text("species")));
        var kills = Items(all, "rows").Select(r => r.GetProperty("kills").GetInt32()).ToArray();
        // The kills must already be in non-increasing order; ties are allowed.
        Assert.Equal(kills.OrderDescending(), kills);
    }

    [Fact]
    public async Task KillfeedCountsItsEvents()
    {
        var api = new ApiService(portal.Cookie);
        // A limit of 1000 is expected to return every event, so the totals can be rebuilt from the
        // list.
        var feed = await api.Get("/app/api/killfeed?limit=1000");
        var events = Items(feed, "events");
        var environment = events.Count(e => !e.TryGetProperty("killer", out _));
        var totals = feed.GetProperty("totals");
        // PvP events are those with a killer; for example, 7 events with 2 lacking a killer give
        // totals of 7, 5 and 2.
        Assert.Equal((events.Length, events.Length - environment, environment), (totals.GetProperty("events").GetInt32(), totals.GetProperty("pvp").GetInt32(), totals.GetProperty("environment").GetInt32()));
        // last24h must count exactly the listed events stamped after now minus one day.
        Assert.Equal(events.Count(e => DateTimeOffset.Parse(e.Text("time")) > DateTimeOffset.UtcNow.AddDays(-1)), feed.GetProperty("last24h").GetInt32());
        // The limit caps the list; this needs at least two events to exist.
        Assert.Equal(2, Items(await api.Get("/app/api/killfeed?limit=2"), "events").Length);
    }

    [Fact]
    public async Task SkinPreviewAppliesNothingApplyStoresRevertRestores()
    {
        var api = await NewPlayer();
        // Bootstrap must advertise all four skin capabilities before the routes are used.
        var skin = (await api.Bootstrap()).GetProperty("capabilities").GetProperty("skin");
        Assert.True(skin.Yes("available") && skin.Yes("preview") && skin.Yes("apply") && skin.Yes("revert"));
        var access = await api.GetRoute("skinAccess", "/app/api/user/skin/access");
        Assert.True(access.Yes("allowed") && access.Yes("playerOnline"));
        // The starting skin state is copied into a mutable JsonObject, kept for the final
        // comparison and cloned for edits.
        var original = JsonNode.Parse(access.GetProperty("skinState").GetRawText())!.AsObject();
        var edited = (JsonObject)original.DeepClone();
        // The value is moved to the other side of 0.5 so it always changes: 0.3 becomes 0.9 and
        // 0.7 becomes 0.1.
        edited["skin_body_r"] = (double)original["skin_body_r"]! < .5 ? .9 : .1;
        var preview = await api.SendRoute("skinPreview", "/app/api/user/skin/preview", new ApiService.Payload<JsonObject>(edited));
        // Preview reports the changed key. The next check shows it leaves the stored skin
        // unchanged.
        Assert.Contains("skin_body_r", preview.Text("message"));
        Assert.Equal((double)original["skin_body_r"]!, (double)(await api.CurrentSkin())!["skin_body_r"]!);
        await api.SendRoute("skinApply", "/app/api/user/skin/apply", new ApiService.Payload<JsonObject>(edited));
        Assert.Equal((double)edited["skin_body_r"]!, (double)(await api.CurrentSkin())!["skin_body_r"]!);
        // A one-key apply must report a commit of exactly one key.
        await api.ApplySkin("""{"skin_eyes_g":0.25}""");
        Assert.Equal(1, (int)api.LastSkinCommit!["keys"]!);
        // Revert goes back past both applies, to the skin before the first.
        await api.RevertSkin();
        var back = (await api.CurrentSkin())!.AsObject();
        // The current skin carries a species entry that the starting skin state is compared
        // without.
        back.Remove("species");
        Assert.True(JsonNode.DeepEquals(original, back));
    }

    [Theory]
    [InlineData("cancel", "id_res")]
    [InlineData("unsigned", "backend callback")]
    public async Task ACancelledOrUnsignedSignInThrows(string answer, string reason)
    {
        // The fixture's sign-in reads this variable to answer with a cancelled or an unsigned
        // result. It is cleared in finally so later sign-ins in the collection are not affected.
        Environment.SetEnvironmentVariable("STEAM_STUB", answer);
        try { Assert.Contains(reason, (await Assert.ThrowsAsync<InvalidOperationException>(portal.SignIn)).Message); }
        finally { Environment.SetEnvironmentVariable("STEAM_STUB", null); }
    }

    [Fact]
    public async Task UserRoutesRefuseWithoutSession() => Assert.Equal(HttpStatusCode.Unauthorized, await Refused(() => new ApiService("").Dashboard()));

    [Fact]
    public void ParsePlayerRules()
    {
        var now = DateTimeOffset.UtcNow;
        // Builds a dashboard document, with optional top-level fields placed before "player".
        // Passing x as null makes posX JSON null.
        PlayerState? P(string extra, string x = "1", bool centimetres = true) => ApiService.ParsePlayer(JsonDocument.Parse("{" + extra + "\"player\":{\"posX\":" + x + ",\"posY\":2,\"posZ\":3}}").RootElement, now, centimetres);
        // World X is posY and world Y posX; metres are scaled to centimetres.
        Assert.Equal(new PlayerState(200, 100, 300, null), P("", centimetres: false));
        // A null posX gives no player at all.
        Assert.Null(P("", "null"));
        // A heartbeat one hour old.
        var stale = $"\"lastHeartbeat\":\"{now.AddHours(-1):O}\",";
        // An explicit online true keeps the player despite the stale heartbeat.
        Assert.NotNull(P("\"online\":true," + stale));
        // An explicit online false drops the player even with a fresh heartbeat.
        Assert.Null(P($"\"online\":false,\"lastHeartbeat\":\"{now:O}\","));
        // With no online flag, a stale heartbeat alone drops the player.
        Assert.Null(P(stale));
    }

    [Fact]
    public void SettingsFallBackToDefaultsAndClamp()
    {
        // On Linux LocalApplicationData is XDG_DATA_HOME when set.
        var (dir, old) = (Directory.CreateTempSubdirectory().FullName, Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        try
        {
            // Confirms the settings directory now resolves under the temp directory, so the test
            // never touches real settings.
            Assert.StartsWith(dir, Settings.DirectoryPath);
            var file = Path.Combine(Directory.CreateDirectory(Settings.DirectoryPath).FullName, "settings.json");
            // Unparseable JSON must fall back to the defaults of size 260, opacity 0.8 and corner
            // tr.
            File.WriteAllText(file, "{not json");
            var s = Settings.Load();
            Assert.Equal((260, .8, "tr"), (s.Size, s.Opacity, s.Corner));
            // Out-of-range values are clamped: size 250 comes back as 260 and opacity 3 as 1,
            // while the valid corner bl is kept.
            File.WriteAllText(file, """{"Size":250,"Opacity":3,"Corner":"bl"}""");
            s = Settings.Load();
            Assert.Equal((260, 1d, "bl"), (s.Size, s.Opacity, s.Corner));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task ANewerDesktopVersionIsDownloadedWhole()
    {
        // 3 << 20 is 3,145,728 random bytes, large enough that a partial download would fail the
        // byte-for-byte comparison.
        var setup = RandomNumberGenerator.GetBytes(3 << 20);
        (portal.Server.LatestVersion, portal.Server.Setup) = (new Version(2, 1, 0), setup);
        var api = new ApiService("");
        // 2.1.0 is newer than 2.0.17, so an offer is expected.
        var offer = await UpdateService.Check(api, new Version(2, 0, 17));
        Assert.Equal(new Version(2, 1, 0), offer?.Version);
        // Download returns a local file path, which is deleted afterwards.
        var file = await UpdateService.Download(api, offer!.Value.Url);
        try { Assert.Equal(setup, File.ReadAllBytes(file)); } finally { File.Delete(file); }
    }

    [Fact]
    public async Task AnEqualOrOlderDesktopVersionIsNotOffered()
    {
        portal.Server.LatestVersion = new Version(2, 0, 17);
        var api = new ApiService("");
        // An equal version is not offered. Version(2, 1) compares above 2.0.17 on the minor part,
        // so the older 2.0.17 is not offered either.
        Assert.Null(await UpdateService.Check(api, new Version(2, 0, 17)));
        Assert.Null(await UpdateService.Check(api, new Version(2, 1)));
    }
}
