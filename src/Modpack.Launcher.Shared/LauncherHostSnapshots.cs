/*
 * Data shapes sent to the web UI. LauncherHostSnapshot gathers backend, session, launcher,
 * settings and account summaries, and LauncherHostActionResult pairs a message with a snapshot.
 * Defaults keep every nested summary non-null, and the strings empty or set to a placeholder, when
 * an object is constructed without values.
 */
using Modpack.Contracts;
using System;
using System.Collections.Generic;

namespace Modpack.Launcher.Shared;

public sealed class LauncherHostSnapshot
{
    /// <summary>
    /// Defaults to "core" unless the builder sets the mode.
    /// </summary>
    public string Mode { get; set; } = "core";

    public string Screen { get; set; } = "dashboard";

    public LauncherHostBackendSummary Backend { get; set; } = new();

    public LauncherHostSessionSummary Session { get; set; } = new();

    public LauncherHostLauncherSummary Launcher { get; set; } = new();

    public LauncherHostSettingsSummary Settings { get; set; } = new();

    public List<ExternalAccountSummary> ExternalAccounts { get; set; } = [];

    /// <summary>
    /// Null when there is no notice to show.
    /// </summary>
    public LauncherHostNotice? Notice { get; set; }
}

public sealed class LauncherHostBackendSummary
{
    public bool Online { get; set; }

    public string ServerUrl { get; set; } = string.Empty;

    public string LastStatusMessage { get; set; } = string.Empty;

    public string LastErrorMessage { get; set; } = string.Empty;

    public DateTime? LastSyncAtUtc { get; set; }
}

public sealed class LauncherHostSessionSummary
{
    public bool Authenticated { get; set; }

    public string Username { get; set; } = string.Empty;

    public List<string> Roles { get; set; } = [];

    public bool HasActiveSubscription { get; set; }

    public DateTime? SubscriptionEndsAtUtc { get; set; }
}

public sealed class LauncherHostLauncherSummary
{
    /// <summary>
    /// Defaults to "missing" until the snapshot builder reports a state.
    /// </summary>
    public string Status { get; set; } = "missing";

    public string StatusText { get; set; } = string.Empty;

    /// <summary>
    /// Progress value for the launcher; it is 0 unless set.
    /// </summary>
    public int Progress { get; set; }

    public string ProgressMeta { get; set; } = string.Empty;

    public string SpeedText { get; set; } = "No live metrics";

    public string InstallPath { get; set; } = string.Empty;

    public string BootstrapVersion { get; set; } = string.Empty;

    public string CoreVersion { get; set; } = string.Empty;

    public string AvailableCoreVersion { get; set; } = string.Empty;

    public string LastSyncText { get; set; } = string.Empty;
}

public sealed class LauncherHostSettingsSummary
{
    public string GameExecutablePath { get; set; } = string.Empty;
}

public sealed class LauncherHostNotice
{
    /// <summary>
    /// Defaults to the "info" tone.
    /// </summary>
    public string Tone { get; set; } = "info";

    public string Message { get; set; } = string.Empty;
}

public sealed class LauncherHostActionResult
{
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, although BuildActionResult in the controller always fills it.
    /// </summary>
    public LauncherHostSnapshot? Snapshot { get; set; }
}
