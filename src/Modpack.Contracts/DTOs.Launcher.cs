/*
 * Data shapes exchanged with the launcher: a profile reply with server time, roles, bootstrap
 * version, an optional core artifact, modules to install or remove, feature names and an offline
 * setting, plus a generic success/message reply and an OAuth flow exchange request.
 */
namespace Modpack.Contracts;

public sealed class LauncherProfileResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime ServerTimeUtc { get; set; }
    public LauncherAuthSnapshot Auth { get; set; } = new();
    public LauncherBootstrapSnapshot Bootstrap { get; set; } = new();
    /// <summary>
    /// Core is nullable, unlike Auth, Bootstrap and Offline, which are created empty so a freshly
    /// constructed response never holds null for them.
    /// </summary>
    public LauncherProfileArtifact? Core { get; set; }
    public List<LauncherProfileArtifact> Modules { get; set; } = [];
    public List<string> RemoveModules { get; set; } = [];
    public List<string> Features { get; set; } = [];
    public LauncherOfflineSnapshot Offline { get; set; } = new();
}

public sealed class LauncherOfflineSnapshot
{
    public bool AllowStartInstalledCoreWithoutServer { get; set; }
}

public sealed class ApiMessage
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class LauncherOAuthExchangeRequest
{
    public string FlowId { get; set; } = string.Empty;
    public string PollToken { get; set; } = string.Empty;
}

public sealed class LauncherAuthSnapshot
{
    public List<string> Roles { get; set; } = [];
}

public sealed class LauncherBootstrapSnapshot
{
    public string AvailableVersion { get; set; } = string.Empty;
}

public sealed class LauncherProfileArtifact
{
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}
