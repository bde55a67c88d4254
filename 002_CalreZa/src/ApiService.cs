using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalreZa;

/// <summary>
/// Client of the community portal. Every call carries the Steam session cookie; a failed status
/// throws an HttpRequestException with its StatusCode and the server's message.
/// </summary>
public sealed class ApiService
{
    /// <summary>CALREZA_ORIGIN points the app at another portal, such as the local stand-in.</summary>
    public static string Origin => Environment.GetEnvironmentVariable("CALREZA_ORIGIN") is { Length: > 0 } origin ? origin.TrimEnd('/') : "https://community-portal.example";
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly HttpClient http;
    CancellationTokenSource longRequests = new();
    JsonElement? routes;
    public string Base { get; } = Origin;
    public bool Authenticated { get; }
    /// <summary>The "connect.sid=…" pair, for the voice socket.</summary>
    public string Cookie { get; }
    public JsonNode? LastSkinCommit { get; private set; }

    public ApiService(string cookie)
    {
        Cookie = cookie;
        Authenticated = cookie.StartsWith("connect.sid=", StringComparison.OrdinalIgnoreCase);
        http = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri(Base + "/"), Timeout = TimeSpan.FromSeconds(30) };
        if (Authenticated) http.DefaultRequestHeaders.Add("Cookie", cookie);
    }

    async Task<JsonElement> Call(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(method, path.TrimStart('/'));
        if (body is not null) request.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonElement data = default;
        if (text.Length > 0) try { using var doc = JsonDocument.Parse(text); data = doc.RootElement.Clone(); } catch (JsonException) when (!response.IsSuccessStatusCode) { }
        if (!response.IsSuccessStatusCode)
        {
            var message = data.Text("message") is { Length: > 0 } m ? m : data.Text("error") is { Length: > 0 } e ? e : $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
            throw new HttpRequestException(message, null, response.StatusCode);
        }
        return data;
    }

    public Task<JsonElement> Get(string path) => Call(HttpMethod.Get, path);
    public Task<JsonElement> Send(string path, object body) => Call(HttpMethod.Post, path, body);
    public Task<JsonElement> Delete(string path) => Call(HttpMethod.Delete, path);
    public Task<JsonElement> Dashboard(CancellationToken ct = default) => Call(HttpMethod.Get, "/app/api/user/dashboard", null, ct);
    public async Task<JsonElement> Bootstrap()
    {
        var data = await Get("/app/api/bootstrap");
        if (data.TryGetProperty("routes", out var r) && r.ValueKind == JsonValueKind.Object) routes = r;
        return data;
    }

    /// <summary>The path named in the bootstrap's routes wins over the given fallback path.</summary>
    async Task<string> Route(string name, string path)
    {
        if (routes is null) try { await Bootstrap(); } catch (HttpRequestException) { }
        return routes is { } r && r.Text(name) is { Length: > 0 } named ? named : path;
    }
    public async Task<JsonElement> GetRoute(string name, string path, string query = "") => await Get(await Route(name, path) + query);
    public async Task<JsonElement> SendRoute(string name, string path, object body) => await Send(await Route(name, path), body);
    /// <summary>The body of the skin actions: the edited skin state under "state".</summary>
    public sealed record Payload<T>(T State);

    async Task<JsonNode?> Skin(HttpMethod method, string action, string? json = null)
    {
        var reply = await Call(method, Base + "/api/v1/skin/" + action, json ?? (method == HttpMethod.Post ? "{}" : null), longRequests.Token);
        return reply.ValueKind == JsonValueKind.Undefined ? null : JsonNode.Parse(reply.GetRawText());
    }
    public Task<JsonNode?> CurrentSkin() => Skin(HttpMethod.Get, "current");
    public Task<JsonNode?> PreviewSkin(string json) => Skin(HttpMethod.Post, "preview", json);
    public async Task<JsonNode?> ApplySkin(string json)
    {
        var reply = await Skin(HttpMethod.Post, "apply", json);
        LastSkinCommit = reply?["commit"]?.DeepClone();
        return reply;
    }
    public Task<JsonNode?> RevertSkin() => Skin(HttpMethod.Post, "revert");
    /// <summary>Cancels the skin requests in flight; later requests start with a fresh token.</summary>
    public void CancelLongRequests() { var old = longRequests; longRequests = new(); old.Cancel(); old.Dispose(); }

    /// <summary>
    /// Reads the player's position from a dashboard reply. World X is the game's posY and world Y
    /// its posX. A present "online" flag decides; only without it is lastHeartbeat judged against
    /// now. Figures in metres are scaled to centimetres.
    /// </summary>
    public static PlayerState? ParsePlayer(JsonElement root, DateTimeOffset now, bool centimetres)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        if (root.TryGetProperty("online", out var online)) { if (online.ValueKind != JsonValueKind.True) return null; }
        else if (DateTimeOffset.TryParse(root.Text("lastHeartbeat"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var beat) && now - beat > TimeSpan.FromSeconds(60)) return null;
        if (root.TryGetProperty("hasPosition", out var has) && has.ValueKind == JsonValueKind.False) return null;
        if (!root.TryGetProperty("player", out var p) || !p.TryNumber("posX", out var x) || !p.TryNumber("posY", out var y) || !p.TryNumber("posZ", out var z)) return null;
        var scale = centimetres ? 1 : 100;
        return new PlayerState(y * scale, x * scale, z * scale, p.TryNumber("yaw", out var yaw) ? yaw : null);
    }
}
