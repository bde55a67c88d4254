using Backend;
using CalreZa;
using Xunit;

/// <summary>
/// The portal stand-in in-process, with the app (CALREZA_ORIGIN) and the Steam stand-in (first on PATH)
/// pointed at it, and a player signed in through DesktopAuth.
/// </summary>
[CollectionDefinition("portal")]
public sealed class PortalFixture : ICollectionFixture<PortalFixture>, IAsyncLifetime
{
    public PortalServer Server { get; } = new();
    public string Origin => Server.Origin;
    public string Cookie { get; private set; } = "";

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("CALREZA_ORIGIN", Origin);
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "stubs", "steam", "xdg-open"))) repo = repo.Parent!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo.FullName, "stubs", "steam") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Cookie = await SignIn();
    }

    /// <summary>Signs in again; the Steam stand-in picks a new SteamID unless STEAM_STUB_ID is set, so this is a new player.</summary>
    public Task<string> SignIn() => DesktopAuth.LoginAsync();

    public Task DisposeAsync() { Server.Dispose(); return Task.CompletedTask; }
}
