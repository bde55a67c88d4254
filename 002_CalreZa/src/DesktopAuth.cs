/*
 * Signs a desktop user in through Steam OpenID 2.0 and returns the backend's connect.sid session
 * cookie. LoginAsync opens the browser at Steam's login page with a return_to pointing at a
 * one-shot loopback listener. It reads the single redirected request and checks a random state and
 * the OpenID fields. It then forwards the openid.* parameters to the backend's Steam callback and
 * takes the cookie from its redirect response. Each outcome is shown in the browser tab through
 * Reply.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CalreZa;

public static class DesktopAuth
{
    private static string Origin => ApiService.Origin;
    private const string OpenIdNs = "http://specs.openid.net/auth/2.0";
    private const string Identifier = "http://specs.openid.net/auth/2.0/identifier_select";
    /// <summary>
    /// Returns base64url text of the given number of random bytes, with padding removed and '+' and
    /// '/' replaced; 32 bytes give 43 characters.
    /// </summary>
    private static string Token(int bytes) { return Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    /// <summary>
    /// Only percent escapes are decoded, so '+' stays as is. A later duplicate key overwrites an
    /// earlier one, and a key without '=' maps to an empty string.
    /// </summary>
    private static Dictionary<string,string> Query(Uri uri) { var q=new Dictionary<string,string>(StringComparer.Ordinal); foreach(var p in uri.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries)){var kv=p.Split('=',2); q[Uri.UnescapeDataString(kv[0])]=kv.Length>1?Uri.UnescapeDataString(kv[1]):"";} return q; }
    private static string Form(IEnumerable<KeyValuePair<string,string>> items) { return string.Join("&", items.Select(x => Uri.EscapeDataString(x.Key)+"="+Uri.EscapeDataString(x.Value))); }
    /// <summary>
    /// Content-Length counts the UTF-8 bytes of the body, not its characters, because the messages
    /// contain non-ASCII letters.
    /// </summary>
    private static async Task Reply(NetworkStream stream, string message, CancellationToken ct) {
        string body = "<!doctype html><meta charset='utf-8'><title>OBVONIA</title><body style='font-family:Segoe UI;background:#101b17;color:#e4ebe2;padding:36px'><h2>"+WebUtility.HtmlEncode(message)+"</h2><p>Bạn có thể đóng tab này và quay lại OBVONIA.</p></body>";
        byte[] payload=Encoding.UTF8.GetBytes(body); byte[] head=Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {payload.Length}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n");
        await stream.WriteAsync(head,ct); await stream.WriteAsync(payload,ct); await stream.FlushAsync(ct);
    }
    public static async Task<string> LoginAsync(CancellationToken ct = default) {
        // Port 0 lets the OS choose a free loopback port, read back after Start so the callback
        // URL can name it.
        string state=Token(32); using var listener=new TcpListener(IPAddress.Loopback,0); listener.Start(); int port=((IPEndPoint)listener.LocalEndpoint).Port;
        // The state travels inside return_to, so it comes back on the redirect together with the
        // openid fields.
        string callback=$"http://127.0.0.1:{port}/callback/?state=" + Uri.EscapeDataString(state);
        var query=new Dictionary<string,string>{["openid.ns"]=OpenIdNs,["openid.mode"]="checkid_setup",["openid.return_to"]=callback,["openid.realm"]=$"http://127.0.0.1:{port}/",["openid.identity"]=Identifier,["openid.claimed_id"]=Identifier};
        Process.Start(new ProcessStartInfo("https://steamcommunity.com/openid/login?"+Form(query)){UseShellExecute=true});
        // The wait ends after three minutes or when the caller cancels, whichever comes first.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromMinutes(3));
        // Only the first connection is accepted; stopping the listener refuses later ones.
        using var tcp=await listener.AcceptTcpClientAsync(timeout.Token); listener.Stop();
        using var stream=tcp.GetStream(); using var reader=new StreamReader(stream,Encoding.ASCII,false,4096,true);
        // A request line such as "GET /callback/?state=... HTTP/1.1" puts the path and query in
        // parts[1].
        string? first=await reader.ReadLineAsync(timeout.Token); string[] parts=(first??"").Split(' '); if (parts.Length<2) throw new InvalidOperationException("Steam callback không hợp lệ.");
        var got=Query(new Uri("http://127.0.0.1"+parts[1]));
        // FixedTimeEquals returns false for different lengths and otherwise takes the same time
        // wherever the bytes differ.
        if(!got.TryGetValue("state",out var gotState)||!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state),Encoding.UTF8.GetBytes(gotState))){await Reply(stream,"State đăng nhập không hợp lệ.",timeout.Token);throw new InvalidOperationException("Steam callback state không hợp lệ.");}
        if(!got.TryGetValue("openid.mode",out var mode)||mode!="id_res"){await Reply(stream,"Đăng nhập Steam đã bị hủy hoặc thất bại.",timeout.Token);throw new InvalidOperationException("Steam OpenID không trả về id_res.");}
        // return_to must equal the exact callback string, state included.
        if(!got.TryGetValue("openid.return_to",out var returnTo)||returnTo!=callback){await Reply(stream,"Steam return_to không hợp lệ.",timeout.Token);throw new InvalidOperationException("Steam return_to không khớp callback APP.");}
        // The claimed identity must end in a 17-digit SteamID.
        if(!got.TryGetValue("openid.claimed_id",out var claimed)||!Regex.IsMatch(claimed,@"^https?://steamcommunity\.com/openid/id/\d{17}$")){await Reply(stream,"SteamID không hợp lệ.",timeout.Token);throw new InvalidOperationException("Steam claimed_id không hợp lệ.");}
        // Only openid.* keys are forwarded, so the local state parameter is dropped.
        var backend=got.Where(x=>x.Key.StartsWith("openid.",StringComparison.Ordinal)).ToArray();
        string url=$"{Origin}/auth/steam/callback?"+Form(backend);
        // Redirects are off so the 3xx status, its Location and its Set-Cookie headers can be read
        // directly.
        using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}); client.Timeout=TimeSpan.FromSeconds(15);
        using var res=await client.GetAsync(url,timeout.Token);
        // Success needs a 3xx status whose Location carries no error= parameter.
        string location=res.Headers.Location?.ToString()??""; if((int)res.StatusCode<300||(int)res.StatusCode>=400||location.Contains("error=",StringComparison.OrdinalIgnoreCase)) { await Reply(stream,"Backend từ chối xác minh Steam.",timeout.Token); throw new InvalidOperationException($"Steam backend callback thất bại (HTTP {(int)res.StatusCode}, {location})."); }
        string cookie="";
        // Keeps only the name=value part of the first connect.sid cookie and drops its attributes.
        if(res.Headers.TryGetValues("Set-Cookie",out var values)) foreach(var raw in values){string pair=raw.Split(';',2)[0].Trim(); if(pair.StartsWith("connect.sid=",StringComparison.OrdinalIgnoreCase)){cookie=pair;break;}}
        if(string.IsNullOrWhiteSpace(cookie)) { await Reply(stream,"Backend không trả phiên đăng nhập.",timeout.Token); throw new InvalidOperationException("Không nhận được connect.sid sau Steam callback."); }
        await Reply(stream,"Đăng nhập Steam thành công. Đang quay lại APP.",timeout.Token);
        return cookie;
    }
}
