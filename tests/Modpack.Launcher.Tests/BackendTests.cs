/*
 * Drives LauncherBackendClient against the stub backend at backend.Url: password sign-in and
 * sessions, OAuth login and account linking, and installing the core from the profile into the
 * launcher folders. A plain HttpClient fetching AuthorizationUrl plays the browser, and that fetch
 * is what turns a pending flow into Completed. The link test unlinks discord again at its end, so
 * the other tests can still expect player to be linked to google only.
 */
using Modpack.Contracts;
using Modpack.Launcher.Shared;
using Xunit;

namespace Modpack.Launcher.Tests;

public class BackendClientTests(BackendFixture backend) : AppRootTest, IClassFixture<BackendFixture>
{
    private readonly LauncherBackendClient _client = new();
    private readonly HttpClient _browser = new();

    private Task<AuthResponse> LoginAsync(string password = "player-pass") =>
        _client.LoginAsync(backend.Url, new LoginRequest { Username = "player", Password = password });

    [Fact]
    public async Task LoginMeAndProfileFollowTheToken()
    {
        // The stub answers a bad password with 401 and a message, and the client surfaces that
        // message as an InvalidOperationException.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => LoginAsync("wrong"));
        Assert.Equal("Неверный логин или пароль.", error.Message);

        var auth = await LoginAsync();
        Assert.Equal(("player", true), (auth.Username, auth.HasActiveSubscription));
        Assert.Equal("player", (await _client.TryGetMeAsync(backend.Url, auth.Token))!.Username);

        // The installed version equals the stub's core version, so the profile message is the
        // up-to-date one rather than the one offering a download.
        var profile = await _client.GetLauncherProfileAsync(backend.Url, auth.Token, new LauncherClientState { InstalledCoreVersion = "1.2.0" });
        Assert.Equal(("Core актуален.", "1.2.0", "1.0.0"), (profile.Message, profile.Core!.Version, profile.Bootstrap.AvailableVersion));

        await _client.LogoutAsync(backend.Url, auth.Token);
        // Logout removed the token from the stub's session table: me now yields null, the
        // profile's 401 becomes UnauthorizedAccessException, and a second logout gets the
        // session-not-found 401 as InvalidOperationException.
        Assert.Null(await _client.TryGetMeAsync(backend.Url, auth.Token));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _client.GetLauncherProfileAsync(backend.Url, auth.Token, new LauncherClientState()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _client.LogoutAsync(backend.Url, auth.Token));
    }

    [Fact]
    public async Task OAuthFlowCompletesOnTheConsentPageAndExchangesOnce()
    {
        var start = await _client.StartLauncherOAuthAsync(backend.Url, "google", "login");
        Assert.Equal("Pending", (await _client.GetLauncherOAuthStatusAsync(backend.Url, start.FlowId, start.PollToken)).Status);
        // A wrong poll token gets a 403 with status Forbidden, which the client raises with the
        // server's message instead of returning it.
        var wrongPoll = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GetLauncherOAuthStatusAsync(backend.Url, start.FlowId, "wrong"));
        Assert.Equal("Неверный poll token.", wrongPoll.Message);

        (await _browser.GetAsync(start.AuthorizationUrl)).EnsureSuccessStatusCode();
        Assert.Equal("Completed", (await _client.GetLauncherOAuthStatusAsync(backend.Url, start.FlowId, start.PollToken)).Status);

        var exchange = await _client.ExchangeLauncherOAuthAsync(backend.Url, start.FlowId, start.PollToken);
        Assert.Equal("player", exchange.Username);
        Assert.Equal("player", (await _client.TryGetMeAsync(backend.Url, exchange.AccessToken!))!.Username);
        // The first exchange removed the flow, so repeating it gets a 400. Steam is not in the
        // stub's provider list and is refused too.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _client.ExchangeLauncherOAuthAsync(backend.Url, start.FlowId, start.PollToken));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _client.StartLauncherOAuthAsync(backend.Url, "steam", "login"));
    }

    [Fact]
    public async Task ExternalAccountsLinkAndUnlink()
    {
        var token = (await LoginAsync()).Token;
        Assert.Equal(["google"], (await _client.GetExternalAccountsAsync(backend.Url, token)).Items.Select(x => x.Provider));

        // The stub matches provider names exactly in lower case, yet the account list later shows
        // discord, so the client must lower-case Discord before sending it.
        var link = await _client.StartLauncherLinkAsync(backend.Url, token, "Discord");
        (await _browser.GetAsync(link.AuthorizationUrl)).EnsureSuccessStatusCode();
        Assert.Equal("Completed", (await _client.GetLauncherOAuthStatusAsync(backend.Url, link.FlowId, link.PollToken)).Status);
        Assert.Equal(["google", "discord"], (await _client.GetExternalAccountsAsync(backend.Url, token)).Items.Select(x => x.Provider));

        await _client.UnlinkExternalAsync(backend.Url, token, "discord");
        // A provider that is not linked makes the stub's Remove return false, and the resulting
        // 404 message reaches the caller.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.UnlinkExternalAsync(backend.Url, token, "discord"));
        Assert.Equal("Аккаунт discord не привязан.", error.Message);
    }

    [Fact]
    public async Task CoreInstallsFromProfileKeepsOldCoreOnBadHashAndLaunches()
    {
        var state = new LauncherClientState { ServerUrl = backend.Url, AuthToken = (await LoginAsync()).Token };
        var profile = await _client.GetLauncherProfileAsync(backend.Url, state.AuthToken, state);

        var corePath = await LauncherRuntimeService.EnsureCoreInstalledAsync(_client, state, profile);
        Assert.Equal(Path.Combine(LauncherPaths.CoreCurrentRoot, "CoreLauncher.exe"), corePath);
        Assert.Equal("1.2.0", state.InstalledCoreVersion);
        Assert.True(File.Exists(Path.Combine(LauncherPaths.CoreVersionsRoot, "1.2.0", "CoreLauncher.exe")));

        // DownloadUrl still points at the 1.2.0 zip, but the expected version and hash are
        // changed. The assertions require a SHA256 mismatch that leaves InstalledCoreVersion and
        // the current core file as they were.
        profile.Core!.Version = "2.0.0";
        profile.Core.Sha256 = new string('0', 64);
        var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(() => LauncherRuntimeService.EnsureCoreInstalledAsync(_client, state, profile));
        Assert.StartsWith("SHA256 mismatch", mismatch.Message);
        Assert.Equal("1.2.0", state.InstalledCoreVersion);
        Assert.True(File.Exists(corePath));

        // The started core writes its arguments to launch-args.txt, so the test polls up to 100
        // times at 100 ms, about 10 seconds, for the file to appear.
        LauncherRuntimeService.LaunchCore(state, "dashboard");
        var argsFile = Path.Combine(LauncherPaths.CoreCurrentRoot, "launch-args.txt");
        for (var i = 0; i < 100 && !File.Exists(argsFile); i++)
        {
            await Task.Delay(100);
        }

        Assert.Equal(["--screen", "dashboard"], File.ReadAllLines(argsFile));
    }
}
