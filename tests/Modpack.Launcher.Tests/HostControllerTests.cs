/*
 * Drives LauncherHostController through DispatchRequestAsync, the way the web bridge does, with
 * state.json first saved to point at the stub backend. Commands return a snapshot or an action
 * result, and failures come back as exceptions carrying the user-facing message. Keeping the auth
 * token works only on Windows, so the sign-in tests branch on the OS and expect
 * PlatformNotSupportedException elsewhere.
 */
using System.Text.Json;
using Modpack.Launcher.Shared;
using Xunit;

namespace Modpack.Launcher.Tests;

public class HostControllerTests(BackendFixture backend) : AppRootTest, IClassFixture<BackendFixture>
{
    /// <summary>Set up as MainWindow sets it up, with state.json pointing at the stand-in.</summary>
    private LauncherHostController CreateController(LauncherHostCustomRequestHandler? customDispatcher = null, bool includeExternalAccounts = false)
    {
        // The URL is saved with a trailing slash, but the init test expects the snapshot to show
        // it without one, so the state's URL is normalized along the way.
        LauncherStateStorage.Save(new LauncherClientState { ServerUrl = backend.Url + "/" });
        var controller = new LauncherHostController(new LauncherHostControllerOptions
        {
            Mode = "bootstrapper",
            DefaultScreen = "auth",
            RefreshMethod = "launcher.refresh",
            ExecutableNameFallback = "Launcher.exe",
            InitialState = LauncherStateStorage.Load(),
            InitializeState = LauncherRuntimeService.InitializeBootstrapperState,
            CustomDispatcher = customDispatcher,
            IncludeExternalAccounts = includeExternalAccounts,
        });
        controller.InitializeShellState(null);
        return controller;
    }

    /// <summary>
    /// Every request reuses the id 1. A null payload serializes to a JSON null element rather than
    /// being left out.
    /// </summary>
    private static Task<object> Send(LauncherHostController controller, string method, object? payload = null) =>
        controller.DispatchRequestAsync(new WebBridgeRequest
        {
            Id = "1",
            Method = method,
            Payload = JsonSerializer.SerializeToElement(payload, WebBridgeJson.Options),
        });

    [Fact]
    public async Task InitGivesSignedOutSnapshotWithBackendLine()
    {
        using var controller = CreateController();

        var snapshot = Assert.IsType<LauncherHostSnapshot>(await Send(controller, "host.init"));

        // With no token the session is signed out and the backend reads offline. No core file
        // exists, so the launcher status is missing. Init also stores the fallback executable
        // name, placed in the base directory, as the bootstrapper path.
        Assert.Equal(("bootstrapper", "auth"), (snapshot.Mode, snapshot.Screen));
        Assert.Equal((backend.Url, false), (snapshot.Backend.ServerUrl, snapshot.Backend.Online));
        Assert.Equal(("missing", false), (snapshot.Launcher.Status, snapshot.Session.Authenticated));
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Launcher.exe"), LauncherStateStorage.Load().BootstrapperExecutablePath);
    }

    [Fact]
    public async Task LoginRefusesBlankFieldsThenSignsInWhereTokensCanBeKept()
    {
        using var controller = CreateController();

        // A whitespace-only password is refused with the controller's own message, which differs
        // from the backend's wrong-password text.
        var blank = await Assert.ThrowsAsync<InvalidOperationException>(() => Send(controller, "auth.login", new { username = "player", password = " " }));
        Assert.Equal("Введите логин и пароль.", blank.Message);
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => Send(controller, "auth.login", new { username = "player", password = "wrong" }));
        Assert.Equal("Неверный логин или пароль.", wrong.Message);

        // The stub compares usernames without trimming, so success with a padded name shows that
        // the controller trims it. Off Windows the same call throws at the point where the token
        // would be kept.
        var login = Send(controller, "auth.login", new { username = " player ", password = "player-pass" });
        if (OperatingSystem.IsWindows())
        {
            var result = Assert.IsType<LauncherHostActionResult>(await login);
            Assert.Equal(("Вход выполнен.", true, "player", true), (result.Message, result.Snapshot!.Session.Authenticated, result.Snapshot.Session.Username, result.Snapshot.Backend.Online));
            Assert.Equal("Данные обновлены.", Assert.IsType<LauncherHostActionResult>(await Send(controller, "launcher.refresh")).Message);
        }
        else
        {
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => login);
        }

        // Logout succeeds on either OS and clears the username both in the snapshot and in the
        // saved state.
        var logout = Assert.IsType<LauncherHostActionResult>(await Send(controller, "auth.logout"));
        Assert.Equal(("Сессия завершена.", false, string.Empty), (logout.Message, logout.Snapshot!.Session.Authenticated, logout.Snapshot.Session.Username));
        Assert.Equal(("Сессия завершена.", string.Empty), (LauncherStateStorage.Load().LastStatusMessage, LauncherStateStorage.Load().Username));
    }

    [Fact]
    public async Task RefreshWithoutTokenClearsRemoteDataAndMatchesWithoutCase()
    {
        using var controller = CreateController();

        // The mixed-case name still reaches the refresh command. With no token, the result stays
        // offline and has no last-sync time.
        var result = Assert.IsType<LauncherHostActionResult>(await Send(controller, "LAUNCHER.Refresh"));

        Assert.Equal("Данные обновлены.", result.Message);
        Assert.False(result.Snapshot!.Backend.Online);
        Assert.Null(result.Snapshot.Backend.LastSyncAtUtc);
    }

    [Fact]
    public async Task UnknownProviderAndUnhandledMethodAreErrors()
    {
        using var controller = CreateController();

        var oauth = await Assert.ThrowsAsync<InvalidOperationException>(() => Send(controller, "auth.oauth", new { provider = "steam" }));
        Assert.Equal("Неизвестный OAuth provider.", oauth.Message);
        // With no custom dispatcher, a command the controller does not handle is refused with a
        // message naming the method and the mode.
        var unhandled = await Assert.ThrowsAsync<InvalidOperationException>(() => Send(controller, "launcher.openCore"));
        Assert.Equal("Команда launcher.openCore не поддерживается в bootstrapper.", unhandled.Message);
    }

    [Fact]
    public async Task OAuthWaitPollsUntilTheBrowserCompletesTheFlow()
    {
        LauncherHostCommandContext? context = null;
        // custom.capture is not a built-in command, so it reaches this dispatcher, which keeps the
        // context it receives for direct use below.
        using var controller = CreateController((c, _) => Task.FromResult<object?>(context = c));
        await Send(controller, "custom.capture");
        var start = await context!.BackendClient.StartLauncherOAuthAsync(backend.Url, "google", "login");

        // The wait polls the flow's status. After 300 ms the flow is still Pending, so the task
        // must not have finished; the consent fetch then completes it, and the wait resolves with
        // the signed-in user.
        var wait = context.WaitForOAuthCompletionAsync(start);
        await Task.Delay(300);
        Assert.False(wait.IsCompleted);
        (await new HttpClient().GetAsync(start.AuthorizationUrl)).EnsureSuccessStatusCode();

        Assert.Equal("player", (await wait).Username);
    }

    [Fact]
    public async Task CustomDispatcherGetsUnhandledMethodsAndItsContextNeedsSignIn()
    {
        LauncherHostCommandContext? seen = null;
        using var controller = CreateController((context, request) =>
        {
            seen = context;
            // With a dispatcher set, launcher.openCore is handed to it instead of being refused,
            // and RequireAuthenticatedToken throws while there is no token.
            return Task.FromResult<object?>(request.Method == "launcher.openCore" ? context.RequireAuthenticatedToken() : context.BuildActionResult("ok"));
        }, includeExternalAccounts: true);

        Assert.Equal("ok", Assert.IsType<LauncherHostActionResult>(await Send(controller, "custom.ping")).Message);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Send(controller, "launcher.openCore"));
        Assert.Equal("Сначала войдите в аккаунт.", error.Message);

        // With a token, the refresh also loads the external accounts; saving the token then needs Windows.
        seen!.State.AuthToken = (await seen.BackendClient.LoginAsync(backend.Url, new() { Username = "player", Password = "player-pass" })).Token;
        // throwOnError makes the refresh fail loudly. The assertions after the branch run on every
        // OS, which shows that the accounts and session are already loaded before the Windows-only
        // token save throws.
        var refresh = seen.RefreshRemoteStateAsync(throwOnError: true);
        if (OperatingSystem.IsWindows())
        {
            await refresh;
        }
        else
        {
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => refresh);
        }

        Assert.Equal(["google"], seen.ExternalAccounts.Select(x => x.Provider));
        Assert.Equal("player", seen.Session!.Username);
    }
}
