/*
 * Plain request and response shapes for password login, the current-user check, a launcher OAuth
 * sign-in and linked external accounts. They hold no logic, and every non-nullable string and list
 * starts empty, so an absent field reads as empty rather than null.
 */
namespace Modpack.Contracts;

public sealed class LoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public sealed class AuthResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// The collection expression gives each instance its own empty list, so no two responses share
    /// one.
    /// </summary>
    public List<string> Roles { get; set; } = [];
    public bool HasActiveSubscription { get; set; }
    /// <summary>
    /// Null when there is no end time to report; DateTime does not enforce the UTC kind the name
    /// implies.
    /// </summary>
    public DateTime? SubscriptionEndsAtUtc { get; set; }
}

public sealed class MeResponse
{
    public bool Authenticated { get; set; }
    public string Username { get; set; } = string.Empty;
    public List<string> Roles { get; set; } = [];
    public bool HasActiveSubscription { get; set; }
    public DateTime? SubscriptionEndsAtUtc { get; set; }
}

public sealed class OAuthStartResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string FlowId { get; set; } = string.Empty;
    public string PollToken { get; set; } = string.Empty;
    public string AuthorizationUrl { get; set; } = string.Empty;
    public DateTime? ExpiresAtUtc { get; set; }
}

public sealed class LauncherOAuthStatusResponse
{
    /// <summary>
    /// Free text, with no fixed set of values in this type.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class LauncherOAuthExchangeResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Unlike AuthResponse.Token, these may be null, so callers must check for null, not only for
    /// empty.
    /// </summary>
    public string? AccessToken { get; set; }
    public string? Username { get; set; }
    public List<string> Roles { get; set; } = [];
    public bool HasActiveSubscription { get; set; }
    public DateTime? SubscriptionEndsAtUtc { get; set; }
}

public sealed class ExternalAccountsResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<ExternalAccountSummary> Items { get; set; } = [];
}

public sealed class ExternalAccountSummary
{
    /// <summary>
    /// Each linked account carries only its provider name.
    /// </summary>
    public string Provider { get; set; } = string.Empty;
}
