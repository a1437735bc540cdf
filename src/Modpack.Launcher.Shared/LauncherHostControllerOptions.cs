/*
 * Defines the options a host passes in to set up a launcher controller, and a command context that
 * gives custom request handlers access to that controller. The context holds no state of its own:
 * its properties read and assign the controller's fields directly, so a Session or Profile set
 * through it is what the controller sees. Its methods forward to the controller,
 * LauncherStateStorage or LauncherHostShellUtilities.
 */
using Modpack.Contracts;
using System.Text.Json;

namespace Modpack.Launcher.Shared;

/// <summary>
/// Settings the host supplies to configure a controller instance; InitializeState receives the
/// initial state together with the path of the running executable.
/// </summary>
public sealed class LauncherHostControllerOptions
{
    public required string Mode { get; init; }
    public required string DefaultScreen { get; init; }
    public required string RefreshMethod { get; init; }
    public required string ExecutableNameFallback { get; init; }
    public required LauncherClientState InitialState { get; init; }
    public required Action<LauncherClientState, string> InitializeState { get; init; }
    /// <summary>
    /// This is optional and may stay null.
    /// </summary>
    public LauncherHostCustomRequestHandler? CustomDispatcher { get; init; }
    public bool IncludeExternalAccounts { get; init; }
}

public sealed class LauncherHostCommandContext
{
    private readonly LauncherHostController _controller;

    /// <summary>
    /// The constructor is internal, so only this assembly creates contexts, each bound to one
    /// controller.
    /// </summary>
    internal LauncherHostCommandContext(LauncherHostController controller)
    {
        _controller = controller;
    }

    public LauncherBackendClient BackendClient => _controller._backendClient;

    public LauncherClientState State => _controller._state;

    public MeResponse? Session
    {
        get => _controller._session;
        set => _controller._session = value;
    }

    public LauncherProfileResponse? Profile
    {
        get => _controller._profile;
        set => _controller._profile = value;
    }

    public IList<ExternalAccountSummary> ExternalAccounts => _controller._externalAccounts;

    public string Mode => _controller._options.Mode;

    public string RequestedScreen => _controller.RequestedScreen;

    /// <summary>
    /// Writes the controller's current state through LauncherStateStorage.
    /// </summary>
    public void SaveState() => LauncherStateStorage.Save(_controller._state);

    /// <summary>
    /// Throws with a sign-in prompt when no token is stored. Otherwise it returns the token for use
    /// with BackendClient calls.
    /// </summary>
    public string RequireAuthenticatedToken()
    {
        if (string.IsNullOrWhiteSpace(_controller._state.AuthToken))
        {
            throw new InvalidOperationException("Сначала войдите в аккаунт.");
        }

        return _controller._state.AuthToken;
    }

    public Task RefreshRemoteStateAsync(bool throwOnError) => _controller.RefreshRemoteStateAsync(throwOnError);

    public Task<LauncherOAuthExchangeResponse> WaitForOAuthCompletionAsync(OAuthStartResponse start) =>
        _controller.WaitForOAuthCompletionAsync(start);

    /// <summary>
    /// Expects a response with AccessToken and Username set. The ! operators only silence
    /// nullability warnings, so null values would still be passed to the controller unchecked.
    /// </summary>
    public void ApplyAuth(LauncherOAuthExchangeResponse response)
    {
        _controller.ApplyAuth(
            response.AccessToken!,
            response.Username!,
            response.Roles,
            response.HasActiveSubscription,
            response.SubscriptionEndsAtUtc);
    }

    public void ApplyAuth(
        string token,
        string username,
        IReadOnlyCollection<string> roles,
        bool hasActiveSubscription,
        DateTime? subscriptionEndsAtUtc)
    {
        _controller.ApplyAuth(token, username, roles, hasActiveSubscription, subscriptionEndsAtUtc);
    }

    public void ClearAuthState(string message) => _controller.ClearAuthState(message);

    public LauncherHostSnapshot BuildSnapshot() => _controller.BuildSnapshot();

    public LauncherHostActionResult BuildActionResult(string message) => _controller.BuildActionResult(message);

    public string NormalizeProvider(string provider) => LauncherHostShellUtilities.NormalizeProvider(provider);

    public string CultureProvider(string provider) => LauncherHostShellUtilities.CultureProvider(provider);

    public void OpenExternalUrl(string url) => LauncherHostShellUtilities.OpenExternalUrl(url);
}
