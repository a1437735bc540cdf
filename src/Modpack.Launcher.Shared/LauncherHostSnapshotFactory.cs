/*
 * Builds a display snapshot of the launcher for a host UI from persisted client state plus an
 * optional session, profile, external account list and notice. Create checks once whether the core
 * executable resolves, derives a status string from that, and the status then drives the status
 * text and readiness percent. The progress text repeats the status version check to describe it.
 * Nothing is cached between calls.
 */
using Modpack.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Modpack.Launcher.Shared;

public static class LauncherHostSnapshotFactory
{
    /// <summary>
    /// Mode, screen and notice are passed through unchanged, and a null account list becomes an
    /// empty list.
    /// </summary>
    public static LauncherHostSnapshot Create(
        string mode,
        string screen,
        LauncherClientState state,
        MeResponse? session,
        LauncherProfileResponse? profile,
        IReadOnlyCollection<ExternalAccountSummary>? externalAccounts = null,
        LauncherHostNotice? notice = null)
    {
        // Most fields depend on whether the core executable resolves locally. With no core
        // installed, the install path and core version are blanked.
        var coreInstalled = LauncherRuntimeService.TryResolveCoreExecutablePath(state, out var coreExecutablePath);
        // Computed once and reused for StatusText and Progress, so those two always agree with
        // Status.
        var status = ResolveStatus(state, profile, coreInstalled);

        // Authenticated is true only when a session is given. Each session field falls back to the
        // cached state value when the session, or that field, is null, so a logged-out snapshot
        // still shows the last known user and roles.
        return new LauncherHostSnapshot
        {
            Mode = mode,
            Screen = screen,
            Backend = new LauncherHostBackendSummary
            {
                Online = state.LastBackendOnline,
                ServerUrl = state.ServerUrl,
                LastStatusMessage = state.LastStatusMessage,
                LastErrorMessage = state.LastErrorMessage,
                LastSyncAtUtc = state.LastSuccessfulSyncAtUtc,
            },
            Session = new LauncherHostSessionSummary
            {
                Authenticated = session is not null,
                Username = session?.Username ?? state.Username,
                Roles = session?.Roles?.ToList() ?? state.LastKnownRoles.ToList(),
                HasActiveSubscription = session?.HasActiveSubscription ?? state.HasActiveSubscription,
                SubscriptionEndsAtUtc = session?.SubscriptionEndsAtUtc ?? state.SubscriptionEndsAtUtc,
            },
            Launcher = new LauncherHostLauncherSummary
            {
                Status = status,
                StatusText = ResolveStatusText(status),
                Progress = ResolveReadinessPercent(status),
                ProgressMeta = ResolveProgressMeta(state, profile, coreInstalled),
                SpeedText = "No live metrics",
                InstallPath = coreInstalled ? LauncherPaths.CoreCurrentRoot : string.Empty,
                BootstrapVersion = state.InstalledBootstrapVersion,
                CoreVersion = coreInstalled ? state.InstalledCoreVersion ?? string.Empty : string.Empty,
                AvailableCoreVersion = profile?.Core?.Version ?? state.LastKnownCoreAvailableVersion,
                LastSyncText = FormatDisplayDateTime(state.LastSuccessfulSyncAtUtc),
            },
            Settings = new LauncherHostSettingsSummary
            {
                GameExecutablePath = state.GameExecutablePath,
            },
            ExternalAccounts = externalAccounts?.ToList() ?? [],
            Notice = notice,
        };
    }

    /// <summary>
    /// An update is reported only when both the installed and the available versions are known and
    /// differ, ignoring case. An unknown installed version counts as ready.
    /// </summary>
    private static string ResolveStatus(LauncherClientState state, LauncherProfileResponse? profile, bool coreInstalled)
    {
        if (!coreInstalled)
        {
            return "missing";
        }

        // For example, installed "1.2.0" with profile "1.3.0" gives "update", and "1.3.0" against
        // "1.3.0" gives "ready". A null profile or profile core also gives "ready", whatever
        // version is installed.
        if (profile?.Core is not null &&
            !string.IsNullOrWhiteSpace(state.InstalledCoreVersion) &&
            !string.Equals(state.InstalledCoreVersion, profile.Core.Version, StringComparison.OrdinalIgnoreCase))
        {
            return "update";
        }

        return "ready";
    }

    private static string ResolveStatusText(string status)
    {
        // The default arm covers "missing", the only other value ResolveStatus returns.
        return status switch
        {
            "ready" => "Ready to launch",
            "update" => "Update available",
            _ => "Core is not installed",
        };
    }

    private static int ResolveReadinessPercent(string status)
    {
        // There are no partial values: "update" and "missing" both report 0.
        return status == "ready" ? 100 : 0;
    }

    private static string ResolveProgressMeta(LauncherClientState state, LauncherProfileResponse? profile, bool coreInstalled)
    {
        if (!coreInstalled)
        {
            return "Core will be downloaded and installed only after an explicit user action.";
        }

        // This must stay in step with the condition in ResolveStatus so that the text matches the
        // status.
        if (profile?.Core is not null &&
            !string.IsNullOrWhiteSpace(state.InstalledCoreVersion) &&
            !string.Equals(state.InstalledCoreVersion, profile.Core.Version, StringComparison.OrdinalIgnoreCase))
        {
            return $"Installed: {state.InstalledCoreVersion}. Available: {profile.Core.Version}. No automatic update is running.";
        }

        // Reached when the versions match, the installed version is blank, or the profile has no
        // core. With a blank installed version the text ends right after the colon.
        return "Installed locally: " + state.InstalledCoreVersion;
    }

    private static string FormatDisplayDateTime(DateTime? value)
    {
        // A null value means no successful sync is recorded, and it is shown as "--".
        if (!value.HasValue)
        {
            return "--";
        }

        // Stored times are UTC and are shown in local time. For example, 12:00 UTC shows as 15:00
        // on a UTC+3 machine.
        return value.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    }
}
