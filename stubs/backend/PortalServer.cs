// Stand-in for the community portal: the game server's web backend that the overlay app talks to
// (Steam sign-in callback, dashboard, garage, teleport, leaderboard, killfeed, skin, desktop update
// and the voice socket). State lives in memory; every reply is computed from its request and that state.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Backend;

public sealed class PortalServer : IDisposable
{
    static readonly string[] Species = ["Allosaurus", "Carnotaurus", "Ceratosaurus", "Deinosuchus", "Dilophosaurus", "Gallimimus", "Herrerasaurus", "Hypsilophodon", "Maiasaura", "Omniraptor", "Pachycephalosaurus", "Pteranodon", "Stegosaurus", "Tenontosaurus", "Triceratops", "Troodon", "Tyrannosaurus"];
    static readonly string[] Mutations = ["Hematophagy", "Cannibalistic", "Efficient Digestion", "Reinforced Tendons", "Hydrodynamic", "Enlarged Meniscus", "Increased Inspiration"];
    static readonly string[] Position = ["posX", "posY", "posZ", "yaw"];
    const int GarageLimit = 3;
    const string Membership = "VIP";

    sealed record Who(string Name, string Species);
    sealed record Kill(Who? Killer, Who Victim, string Cause, DateTimeOffset Time);
    sealed class Player(string name)
    {
        public readonly string Name = name;
        public readonly List<JsonObject> Garage = [];
        public JsonObject? Dino;
        /// <summary>The skin before the first Apply on the live dino, which Revert restores.</summary>
        public JsonObject? SkinBefore;
        public DateTimeOffset Seen = DateTimeOffset.UtcNow;
        public void SetDino(JsonObject? dino) { Dino = dino; SkinBefore = null; Seen = DateTimeOffset.UtcNow; }
    }

    readonly HttpListener listener = new();
    readonly object gate = new();
    readonly Dictionary<string, Player> players = [], sessions = [];
    readonly Dictionary<string, (Player By, DateTimeOffset Expires)> codes = [];
    readonly List<Kill> events = [];
    int nextId;
    public string Origin { get; }
    /// <summary>The desktop version that /app/api/desktop/latest offers, and the setup it serves.</summary>
    public Version LatestVersion { get; set; } = new(2, 0, 17);
    public byte[] Setup { get; set; } = [];
    string SetupPath => $"/downloads/THE-ISLE-FENDAFEN-Setup-{LatestVersion}.exe";

    public PortalServer(int port = 0)
    {
        if (port == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        Origin = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(Origin + "/");
        listener.Start();
        // Other players' fights, for the killfeed and the leaderboard; a null killer is the environment.
        Who[] seeded = [new("Rexy", "Tyrannosaurus"), new("MinhAnh", "Allosaurus"), new("Khoa", "Triceratops"), new("Lan", "Stegosaurus")];
        foreach (var (killer, victim, cause, hours) in new[] { (0, 2, "Bite", .5), (0, 3, "Bite", 2), (1, 3, "Bleeding", 5), (-1, 1, "Fall damage", 9), (2, 0, "Tail", 20), (-1, 2, "Drowning", 30), (0, 1, "Bite", 40) })
            events.Add(new(killer < 0 ? null : seeded[killer], seeded[victim], cause, DateTimeOffset.UtcNow.AddHours(-hours)));
        _ = Task.Run(Accept);
    }

    public void Dispose() => listener.Close();

    async Task Accept()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch (Exception) when (!listener.IsListening) { return; }
            _ = Task.Run(() => Serve(ctx));
        }
    }

    async Task Serve(HttpListenerContext ctx)
    {
        var (req, res) = (ctx.Request, ctx.Response);
        try
        {
            var path = req.Url!.AbsolutePath;
            if (path == "/auth/steam/callback") { SignIn(ctx); return; }
            Player? me;
            lock (gate) me = sessions.GetValueOrDefault(req.Cookies["connect.sid"]?.Value ?? "");
            if (me is null && (path.StartsWith("/app/api/user/") || path.StartsWith("/api/v1/skin/") || path == "/app/api/voice")) { Reply(res, 401, Say("Chưa đăng nhập Steam hoặc phiên đã hết hạn.")); return; }
            if (path == "/app/api/voice") { await VoiceRoute.Handle(ctx, me!.Name); return; }
            if (req.HttpMethod == "GET" && path == SetupPath)
            {
                var setup = Setup;
                res.ContentType = "application/octet-stream"; res.ContentLength64 = setup.Length;
                await res.OutputStream.WriteAsync(setup); res.Close(); return;
            }
            var text = req.HasEntityBody ? await new StreamReader(req.InputStream).ReadToEndAsync() : "";
            var body = text.Length > 0 ? JsonNode.Parse(text) : null;
            int status; JsonObject reply;
            lock (gate) (status, reply) = Route(req.HttpMethod, path, req.QueryString, body, me);
            Reply(res, status, reply);
        }
        catch (Exception e) { try { Reply(res, e is System.Text.Json.JsonException ? 400 : 500, Say(e.Message)); } catch (Exception) { } }
    }

    static JsonObject Say(string message) => new() { ["message"] = message };
    static void Reply(HttpListenerResponse res, int status, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        res.StatusCode = status; res.ContentType = "application/json; charset=utf-8"; res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes); res.Close();
    }

    /// <summary>Steam's positive assertion: id_res, the same SteamID claimed and identified, and every signed field there.</summary>
    void SignIn(HttpListenerContext ctx)
    {
        var (q, res) = (ctx.Request.QueryString, ctx.Response);
        var claimed = Regex.Match(q["openid.claimed_id"] ?? "", @"^https?://steamcommunity\.com/openid/id/(\d{17})$");
        var ok = q["openid.mode"] == "id_res" && claimed.Success && q["openid.identity"] == claimed.Value
            && new[] { "return_to", "op_endpoint", "response_nonce", "assoc_handle", "signed", "sig" }.All(k => !string.IsNullOrEmpty(q["openid." + k]));
        res.StatusCode = 302;
        res.RedirectLocation = ok ? "/app" : "/app?error=steam_openid_invalid";
        if (ok)
        {
            var sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            var steamId = claimed.Groups[1].Value;
            lock (gate) { if (!players.TryGetValue(steamId, out var p)) players[steamId] = p = NewPlayer(steamId); sessions[sid] = p; }
            res.AppendHeader("Set-Cookie", $"connect.sid={sid}; Path=/; HttpOnly");
        }
        res.Close();
    }

    /// <summary>A new SteamID plays a dino and keeps one of the same species and one of another in its garage.</summary>
    Player NewPlayer(string steamId)
    {
        var rng = new Random((int)(long.Parse(steamId) % int.MaxValue));
        var p = new Player("Player" + steamId[^4..]);
        var species = rng.Next(Species.Length);
        p.SetDino(NewDino(rng, Species[species], p.Name));
        p.Garage.Add(Stored(NewDino(rng, Species[species], p.Name + " II")));
        p.Garage.Add(Stored(NewDino(rng, Species[(species + 1) % Species.Length], p.Name + " III")));
        return p;
    }

    static JsonObject NewDino(Random rng, string species, string name)
    {
        double R(double min, double max) => Math.Round(min + rng.NextDouble() * (max - min), 2);
        var prime = Enumerable.Range(0, 10).Select(_ => rng.Next(3) > 0).ToArray();
        var dino = new JsonObject
        {
            ["species"] = species, ["name"] = name,
            // World centimetres: posY runs along the map's x and posX along its y.
            ["posX"] = R(-560000, 674000), ["posY"] = R(-618000, 616000), ["posZ"] = R(-2000, 30000), ["yaw"] = R(-180, 180),
            ["growth"] = R(.25, 1), ["health"] = R(300, 1000), ["maxHealth"] = 1000, ["hunger"] = R(20, 100), ["maxHunger"] = 100,
            ["thirst"] = R(20, 100), ["maxThirst"] = 100, ["stamina"] = R(10, 100), ["maxStamina"] = 100,
            ["nutrientCarb"] = R(0, 100), ["nutrientProtein"] = R(0, 100), ["nutrientLipid"] = R(0, 100),
            ["mutations"] = new JsonArray(Mutations.OrderBy(_ => rng.Next()).Take(2).Select(m => (JsonNode)m).ToArray()),
            ["primeConditions"] = new JsonArray(prime.Select(x => (JsonNode)x).ToArray()), ["isPrimeElder"] = prime.All(x => x),
            ["primeCondition5Counter"] = rng.Next(3), ["primeCondition5Target"] = 2, ["primeCondition6Counter"] = rng.Next(5), ["primeCondition6Target"] = 4,
        };
        foreach (var part in new[] { "body", "markings", "underbelly", "eyes" }) foreach (var c in "rgb") dino[$"skin_{part}_{c}"] = Math.Round(rng.NextDouble(), 4);
        return dino;
    }

    /// <summary>A garage copy has an id and no place in the world.</summary>
    JsonObject Stored(JsonObject dino)
    {
        var copy = (JsonObject)dino.DeepClone();
        foreach (var key in Position) copy.Remove(key);
        copy["id"] = "g" + ++nextId;
        return copy;
    }

    static JsonObject Skin(JsonObject dino) => new(dino.Where(x => x.Key.StartsWith("skin_")).Select(x => KeyValuePair.Create(x.Key, x.Value?.DeepClone())));
    static JsonObject Json(Who w) => new() { ["name"] = w.Name, ["species"] = w.Species };

    (int, JsonObject) Route(string method, string path, NameValueCollection query, JsonNode? body, Player? me)
    {
        var now = DateTimeOffset.UtcNow;
        switch (method, path)
        {
            case ("GET", "/app/api/bootstrap"):
                var routes = new JsonObject { ["garageStore"] = "/app/api/user/garage/store", ["dinoKill"] = "/app/api/user/dino/kill", ["skinAccess"] = "/app/api/user/skin/access" };
                foreach (var action in new[] { "Preview", "Apply", "Revert" }) routes["skin" + action] = "/app/api/user/skin/" + action.ToLowerInvariant();
                return (200, new() { ["capabilities"] = new JsonObject { ["skin"] = new JsonObject { ["available"] = true, ["preview"] = true, ["apply"] = true, ["revert"] = true } }, ["routes"] = routes });
            case ("GET", "/app/api/desktop/latest"):
                return (200, new() { ["version"] = LatestVersion.ToString(), ["url"] = SetupPath });
            case ("GET", "/app/api/leaderboard"):
            {
                // One row per player and species, from the kills and deaths in the feed.
                var species = query["species"] ?? "";
                var rows = events.SelectMany(e => e.Killer is { } k ? new[] { k, e.Victim } : [e.Victim]).Distinct()
                    .Where(w => species.Length == 0 || string.Equals(w.Species, species, StringComparison.OrdinalIgnoreCase))
                    .Select(w => (Who: w, Kills: events.Count(e => e.Killer == w), Deaths: events.Count(e => e.Victim == w)))
                    .OrderByDescending(x => x.Kills).ThenBy(x => x.Deaths)
                    .Select(x => (JsonNode)new JsonObject { ["name"] = x.Who.Name, ["species"] = x.Who.Species, ["kills"] = x.Kills, ["deaths"] = x.Deaths, ["kd"] = Math.Round(x.Kills / (double)Math.Max(x.Deaths, 1), 2) });
                return (200, new() { ["species"] = new JsonArray(Species.Select(s => (JsonNode)s).ToArray()), ["rows"] = new JsonArray(rows.ToArray()) });
            }
            case ("GET", "/app/api/killfeed"):
            {
                var limit = int.TryParse(query["limit"], out var n) ? n : 50;
                var feed = events.OrderByDescending(e => e.Time).Take(limit).Select(e =>
                {
                    var o = new JsonObject();
                    if (e.Killer is { } k) o["killer"] = Json(k);
                    o["victim"] = Json(e.Victim); o["cause"] = e.Cause; o["time"] = e.Time.ToString("O");
                    return (JsonNode)o;
                });
                return (200, new()
                {
                    ["last24h"] = events.Count(e => now - e.Time < TimeSpan.FromDays(1)),
                    ["totals"] = new JsonObject { ["events"] = events.Count, ["pvp"] = events.Count(e => e.Killer is not null), ["environment"] = events.Count(e => e.Killer is null) },
                    ["events"] = new JsonArray(feed.ToArray()),
                });
            }
        }
        if (me is null) return (404, Say($"Không có route {method} {path}."));
        switch (method, path)
        {
            case ("GET", "/app/api/user/dashboard"):
                return (200, new()
                {
                    // A live dino reports on every game tick; without one the last report is when it left.
                    ["online"] = me.Dino is not null, ["hasPosition"] = me.Dino is not null, ["lastHeartbeat"] = (me.Dino is null ? me.Seen : now).ToString("O"),
                    ["player"] = me.Dino?.DeepClone(), ["garage"] = new JsonArray(me.Garage.Select(d => d.DeepClone()).ToArray()),
                    ["membershipName"] = Membership, ["garageLimit"] = GarageLimit,
                });
            case ("POST", "/app/api/user/garage/store"):
            {
                if (me.Dino is not { } live) return (409, Say("Không có dinosaur đang online để cất."));
                if (me.Garage.Count >= GarageLimit) return (409, Say($"Garage đã đầy ({me.Garage.Count}/{GarageLimit})."));
                var stored = Stored(live);
                me.Garage.Add(stored); me.SetDino(null);
                return (200, new() { ["message"] = $"Đã cất {live["species"]} vào Garage.", ["id"] = stored["id"]!.DeepClone() });
            }
            case ("POST", "/app/api/user/dino/kill"):
            {
                if (me.Dino is not { } dead) return (409, Say("Không có dinosaur đang online để slay."));
                events.Add(new(null, new(me.Name, (string)dead["species"]!), "Slay", now));
                me.SetDino(null);
                return (200, Say($"Đã slay {dead["species"]}."));
            }
            case ("POST", "/app/api/user/teleport/code"):
            {
                string code;
                do code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"); while (codes.ContainsKey(code));
                codes[code] = (me, now.AddHours(6));
                return (200, new() { ["code"] = code, ["expiresAt"] = now.AddHours(6).ToString("O"), ["message"] = "Đã tạo mã Teleport, mã chỉ dùng một lần." });
            }
            case ("POST", "/app/api/user/teleport/redeem"):
            {
                var code = (string?)body?["code"] ?? "";
                if (!codes.TryGetValue(code, out var by) || by.Expires < now) return (404, Say("Mã Teleport không tồn tại, đã hết hạn hoặc đã được dùng."));
                if (me.Dino is not { } dino || by.By.Dino is not { } target) return (409, Say("Cả hai người chơi cần có dinosaur đang online."));
                codes.Remove(code);
                foreach (var key in new[] { "posX", "posY", "posZ" }) dino[key] = target[key]!.DeepClone();
                return (200, new() { ["teleported"] = true, ["message"] = $"Đã Teleport tới {by.By.Name}." });
            }
            case ("GET", "/app/api/user/skin/access"):
                return (200, new() { ["species"] = me.Dino?["species"]?.DeepClone(), ["membershipName"] = Membership, ["allowed"] = true, ["playerOnline"] = me.Dino is not null, ["skinState"] = me.Dino is null ? null : Skin(me.Dino) });
            case ("GET", "/api/v1/skin/current"):
                if (me.Dino is null) return (409, Say("Chưa có dinosaur đang online."));
                var current = Skin(me.Dino);
                current["species"] = me.Dino["species"]!.DeepClone();
                return (200, current);
        }
        if (method == "POST" && Regex.Match(path, "^(/app/api/user|/api/v1)/skin/(preview|apply|revert)$") is { Success: true } skin)
            return SkinAction(me, skin.Groups[2].Value, skin.Groups[1].Value == "/api/v1" ? body : body?["state"], now);
        if (Regex.Match(path, "^/app/api/user/garage/([^/]+)(/restore)?$") is { Success: true } garage && (method, garage.Groups[2].Success) is ("DELETE", false) or ("POST", true))
        {
            var id = Uri.UnescapeDataString(garage.Groups[1].Value);
            var entry = me.Garage.Find(d => (string?)d["id"] == id);
            if (entry is null) return (404, Say("Không tìm thấy dinosaur này trong Garage."));
            if (method == "DELETE") { me.Garage.Remove(entry); return (200, Say($"Đã xóa {entry["species"]} khỏi Garage.")); }
            // The stored dino takes over the live body of its own species, where that body stands.
            if (me.Dino is not { } live || (string?)live["species"] != (string?)entry["species"]) return (409, Say($"Chỉ Restore khi Dino đang online cùng loài {entry["species"]}."));
            var restored = (JsonObject)entry.DeepClone();
            restored.Remove("id");
            foreach (var key in Position) restored[key] = live[key]!.DeepClone();
            me.Garage.Remove(entry); me.SetDino(restored);
            return (200, Say($"Đã Restore {entry["species"]}."));
        }
        return (404, Say($"Không có route {method} {path}."));
    }

    /// <summary>Preview reports the skin keys a state would change, Apply stores them, Revert goes back to the skin before the first Apply.</summary>
    (int, JsonObject) SkinAction(Player me, string action, JsonNode? state, DateTimeOffset now)
    {
        if (me.Dino is not { } dino) return (409, Say("Chưa có dinosaur đang online để chỉnh skin."));
        if (action == "revert")
        {
            if (me.SkinBefore is null) return (409, Say("Chưa Apply skin nào để Revert."));
            foreach (var (key, value) in me.SkinBefore) dino[key] = value?.DeepClone();
            me.SkinBefore = null;
            return (200, Say("Đã Revert về skin trước lần Apply đầu tiên."));
        }
        if (state is not JsonObject sent) return (400, Say("Thiếu skin state."));
        // Only numbers for the skin keys the dino has count; species and unknown keys are ignored.
        var changes = new JsonObject();
        foreach (var (key, value) in sent)
            if (key.StartsWith("skin_") && dino[key] is JsonValue old && value is JsonValue v && v.TryGetValue<double>(out var n) && n != old.GetValue<double>()) changes[key] = n;
        var keys = changes.Count == 0 ? "không có thay đổi" : string.Join(", ", changes.Select(x => x.Key));
        if (action == "preview") return (200, new() { ["message"] = $"Preview: {changes.Count} giá trị sẽ đổi ({keys}).", ["changes"] = changes });
        me.SkinBefore ??= Skin(dino);
        foreach (var (key, value) in changes) dino[key] = value!.DeepClone();
        return (200, new() { ["message"] = $"Đã Apply skin: {changes.Count} giá trị đổi ({keys}).", ["commit"] = new JsonObject { ["id"] = "c" + ++nextId, ["time"] = now.ToString("O"), ["keys"] = changes.Count } });
    }
}
