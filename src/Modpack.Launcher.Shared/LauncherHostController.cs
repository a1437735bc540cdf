/*
 * Connects requests from the web UI to backend sign-in, OAuth, logout and profile refresh, and
 * keeps the persisted launcher state in step with the results. DispatchRequestAsync routes each
 * request by method name, and anything it does not recognise goes to the custom dispatcher
 * supplied in the options. Every action changes the shared _state object and the cached _session,
 * _profile and _externalAccounts. Each path then writes the state back with
 * LauncherStateStorage.Save and returns a snapshot built from those fields. InitializeShellState
 * fills the state from the options and the executable path, normalises the server URL and saves
 * it.
 */
using Modpack.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Modpack.Launcher.Shared;

public sealed class LauncherHostController : IDisposable
{
    /// <summary>
    /// Supplies the mode, initial state, executable fallback name, refresh method name, custom
    /// dispatcher and external-accounts flag.
    /// </summary>
    internal readonly LauncherHostControllerOptions _options;
    private readonly LauncherHostCommandContext _context;

    /// <summary>
    /// Changed in place by every action, and read by BuildSnapshot.
    /// </summary>
    internal LauncherClientState _state;
    /// <summary>
    /// Caches the last backend responses; they are reset to null or empty when there is no token or
    /// the session has been rejected.
    /// </summary>
    internal MeResponse? _session;
    internal LauncherProfileResponse? _profile;
    /// <summary>
    /// Owned by this controller and disposed in Dispose.
    /// </summary>
    internal readonly LauncherBackendClient _backendClient = new();
    internal List<ExternalAccountSummary> _externalAccounts = [];

    public LauncherHostController(LauncherHostControllerOptions options)
    {
        _options = options;
        _state = options.InitialState;
        // Resolved once: a --screen command-line value wins, otherwise the configured default is
        // used.
        RequestedScreen = LauncherHostShellUtilities.ResolveRequestedScreen(options.DefaultScreen);
        // Created after the state and screen are set; this context is what the custom dispatcher
        // receives.
        _context = new LauncherHostCommandContext(this);
    }

    public string RequestedScreen { get; }

    public void Dispose()
    {
        _backendClient.Dispose();
    }

    public void InitializeShellState(string? processPath)
    {
        // A null or blank process path falls back to the application base directory combined with
        // the configured executable name.
        var executablePath = string.IsNullOrWhiteSpace(processPath)
            ? Path.Combine(AppContext.BaseDirectory, _options.ExecutableNameFallback)
            : processPath;

        _options.InitializeState(_state, executablePath);
        _state.ServerUrl = LauncherBackendClient.NormalizeServerUrl(_state.ServerUrl);
        LauncherStateStorage.Save(_state);
    }

    public async Task<object> DispatchRequestAsync(WebBridgeRequest request)
    {
        // The fixed names are constant patterns and match case-sensitively, while the refresh name
        // from the options matches ignoring case. For example, "HOST.INIT" skips the first arm and
        // reaches the custom dispatcher unless it equals the refresh name.
        return request.Method switch
        {
            "host.init" => await InitializeHostAsync(),
            "auth.login" => await LoginAsync(WebBridgeJson.DeserializePayload<WebLoginPayload>(request.Payload)),
            "auth.oauth" => await OAuthLoginAsync(WebBridgeJson.DeserializePayload<WebOAuthPayload>(request.Payload)),
            "auth.logout" => await LogoutAsync(),
            var method when string.Equals(method, _options.RefreshMethod, StringComparison.OrdinalIgnoreCase) => await RefreshAsync(),
            _ => await DispatchCustomAsync(request),
        };
    }

    private Task<object> DispatchCustomAsync(WebBridgeRequest request)
    {
        // With no custom dispatcher, an unknown method throws, and the message names both the
        // method and the mode.
        if (_options.CustomDispatcher is null)
        {
            throw new InvalidOperationException($"Команда {request.Method} не поддерживается в {_options.Mode}.");
        }

        return _options.CustomDispatcher(_context, request);
    }

    private async Task<LauncherHostSnapshot> InitializeHostAsync()
    {
        // Backend failures do not throw here; they are recorded in the state, so the UI still
        // receives a snapshot.
        await RefreshRemoteStateAsync(throwOnError: false);
        return BuildSnapshot();
    }

    private async Task<LauncherHostActionResult> LoginAsync(WebLoginPayload payload)
    {
        if (string.IsNullOrWhiteSpace(payload.Username) || string.IsNullOrWhiteSpace(payload.Password))
        {
            // The username is trimmed before sending, but the password is sent unchanged.
            throw new InvalidOperationException("Введите логин и пароль.");
        }

        var auth = await _backendClient.LoginAsync(
            _state.ServerUrl,
            new LoginRequest
            {
                Username = payload.Username.Trim(),
                Password = payload.Password,
            });

        // ApplyAuth saves the token before the refresh, so if the refresh throws the token is
        // still stored.
        ApplyAuth(auth.Token, auth.Username, auth.Roles, auth.HasActiveSubscription, auth.SubscriptionEndsAtUtc);
        await RefreshRemoteStateAsync(throwOnError: true);
        return BuildActionResult("Вход выполнен.");
    }

    private async Task<LauncherHostActionResult> OAuthLoginAsync(WebOAuthPayload payload)
    {
        var provider = LauncherHostShellUtilities.NormalizeProvider(payload.Provider);
        // Only google and discord are accepted, and input is trimmed and lowercased first.
        if (provider is null)
        {
            throw new InvalidOperationException("Неизвестный OAuth provider.");
        }

        var start = await _backendClient.StartLauncherOAuthAsync(_state.ServerUrl, provider, "login");
        // Opens the provider page in the system browser, then polls the backend until the flow
        // finishes.
        LauncherHostShellUtilities.OpenExternalUrl(start.AuthorizationUrl);

        var completed = await WaitForOAuthCompletionAsync(start);
        ApplyAuth(completed.AccessToken, completed.Username, completed.Roles, completed.HasActiveSubscription, completed.SubscriptionEndsAtUtc);
        await RefreshRemoteStateAsync(throwOnError: true);
        return BuildActionResult("Вход через " + LauncherHostShellUtilities.CultureProvider(provider) + " завершён.");
    }

    private async Task<LauncherHostActionResult> LogoutAsync()
    {
        if (!string.IsNullOrWhiteSpace(_state.AuthToken))
        {
            // A failed server-side logout is recorded as the last error but does not stop the
            // local sign-out.
            try
            {
                await _backendClient.LogoutAsync(_state.ServerUrl, _state.AuthToken);
            }
            catch (Exception ex)
            {
                _state.LastErrorMessage = ex.Message;
                _state.LastErrorDetails = ex.ToString();
            }
        }

        ClearAuthState("Сессия завершена.");
        LauncherStateStorage.Save(_state);
        return BuildActionResult("Сессия завершена.");
    }

    private async Task<LauncherHostActionResult> RefreshAsync()
    {
        await RefreshRemoteStateAsync(throwOnError: true);
        return BuildActionResult("Данные обновлены.");
    }

    internal async Task RefreshRemoteStateAsync(bool throwOnError)
    {
        // Normalised on every refresh, so URLs set after initialisation are also cleaned.
        _state.ServerUrl = LauncherBackendClient.NormalizeServerUrl(_state.ServerUrl);

        // With no token there is nothing to query: caches are emptied, the backend is marked
        // offline, errors are cleared and the state is saved.
        if (string.IsNullOrWhiteSpace(_state.AuthToken))
        {
            _session = null;
            _profile = null;
            _externalAccounts.Clear();
            _state.LastBackendOnline = false;
            _state.LastErrorMessage = string.Empty;
            _state.LastErrorDetails = string.Empty;
            LauncherStateStorage.Save(_state);
            return;
        }

        try
        {
            _session = await _backendClient.TryGetMeAsync(_state.ServerUrl, _state.AuthToken);
            // A null result means the backend rejected the token; auth is cleared, and the finally
            // block saves.
            if (_session is null)
            {
                ClearAuthState("Сессия устарела. Войдите снова.");
                return;
            }

            ApplySession(_session);
            _profile = await _backendClient.GetLauncherProfileAsync(_state.ServerUrl, _state.AuthToken, _state);
            // Runs after ApplySession, so the roles from the profile replace the roles from the
            // session.
            ApplyProfile(_profile);

            // Account summaries are fetched only when the options ask for them; otherwise the list
            // is kept empty.
            if (_options.IncludeExternalAccounts)
            {
                var accounts = await _backendClient.GetExternalAccountsAsync(_state.ServerUrl, _state.AuthToken);
                _externalAccounts = accounts.Items.ToList();
            }
            else
            {
                _externalAccounts.Clear();
            }

            _state.LastBackendOnline = true;
            _state.LastBackendCheckAtUtc = DateTime.UtcNow;
            _state.LastSuccessfulSyncAtUtc = DateTime.UtcNow;
            _state.LastErrorMessage = string.Empty;
            _state.LastErrorDetails = string.Empty;
            _state.LastStatusMessage = string.IsNullOrWhiteSpace(_profile.Message)
                ? "Профиль launcher обновлён."
                : _profile.Message;
        }
        catch (Exception ex)
        {
            _state.LastBackendOnline = false;
            _state.LastBackendCheckAtUtc = DateTime.UtcNow;
            _state.LastErrorMessage = ex.Message;
            _state.LastErrorDetails = ex.ToString();
            if (throwOnError)
            {
                // Saved before rethrowing; the finally block saves again on the way out.
                LauncherStateStorage.Save(_state);
                throw;
            }
        }
        finally
        {
            LauncherStateStorage.Save(_state);
        }
    }

    internal async Task<LauncherOAuthExchangeResponse> WaitForOAuthCompletionAsync(OAuthStartResponse start)
    {
        // The server expiry is used if given, otherwise ten minutes from now. Polling continues up
        // to two seconds past it, every two seconds. For example, an expiry at 12:00:00 allows
        // polls until 12:00:02.
        var expiresAtUtc = start.ExpiresAtUtc?.ToUniversalTime() ?? DateTime.UtcNow.AddMinutes(10);

        while (DateTime.UtcNow <= expiresAtUtc.AddSeconds(2))
        {
            var status = await _backendClient.GetLauncherOAuthStatusAsync(_state.ServerUrl, start.FlowId, start.PollToken);
            if (string.Equals(status.Status, "Pending", StringComparison.OrdinalIgnoreCase))
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                continue;
            }

            if (string.Equals(status.Status, "Completed", StringComparison.OrdinalIgnoreCase))
            {
                return await _backendClient.ExchangeLauncherOAuthAsync(_state.ServerUrl, start.FlowId, start.PollToken);
            }

            // Any status other than Pending or Completed ends the flow with the server's message.
            throw new InvalidOperationException(status.Message);
        }

        throw new InvalidOperationException("Срок действия окна входа истёк.");
    }

    internal void ApplyAuth(
        string token,
        string username,
        IReadOnlyCollection<string> roles,
        bool hasActiveSubscription,
        DateTime? subscriptionEndsAtUtc)
    {
        _state.AuthToken = token;
        _state.Username = username;
        _state.LastKnownRoles = roles.ToList();
        _state.HasActiveSubscription = hasActiveSubscription;
        _state.SubscriptionEndsAtUtc = subscriptionEndsAtUtc;
        // Saves immediately, unlike ApplySession and ApplyProfile, whose changes are saved by the
        // surrounding refresh.
        LauncherStateStorage.Save(_state);
    }

    private void ApplySession(MeResponse session)
    {
        _state.Username = session.Username;
        _state.LastKnownRoles = session.Roles.ToList();
        _state.HasActiveSubscription = session.HasActiveSubscription;
        _state.SubscriptionEndsAtUtc = session.SubscriptionEndsAtUtc;
    }

    private void ApplyProfile(LauncherProfileResponse profile)
    {
        _state.LastKnownRoles = profile.Auth.Roles.ToList();
        _state.LastKnownFeatures = profile.Features.ToList();
        _state.LastKnownBootstrapAvailableVersion = profile.Bootstrap.AvailableVersion;
        // A profile without core data leaves the available core version empty.
        _state.LastKnownCoreAvailableVersion = profile.Core?.Version ?? string.Empty;
    }

    /// <summary>
    /// Does not save and leaves ServerUrl and the error fields alone; callers persist the state
    /// afterwards.
    /// </summary>
    internal void ClearAuthState(string message)
    {
        _state.AuthToken = string.Empty;
        _state.Username = string.Empty;
        _state.LastKnownRoles.Clear();
        _state.HasActiveSubscription = false;
        _state.SubscriptionEndsAtUtc = null;
        _state.LastStatusMessage = message;
        _session = null;
        _profile = null;
        _externalAccounts.Clear();
    }

    internal LauncherHostSnapshot BuildSnapshot()
    {
        return LauncherHostSnapshotFactory.Create(
            _options.Mode,
            RequestedScreen,
            _state,
            _session,
            _profile,
            _externalAccounts);
    }

    internal LauncherHostActionResult BuildActionResult(string message)
    {
        return new LauncherHostActionResult
        {
            Message = message,
            Snapshot = BuildSnapshot(),
        };
    }
}
