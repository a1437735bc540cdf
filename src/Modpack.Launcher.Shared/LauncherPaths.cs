/*
 * Resolves every launcher file and folder location from a single app root and creates the standard
 * folder tree. The root comes from an environment override when one is set, otherwise from a
 * folder under the user's local application data. It is re-resolved on each property access, so
 * every derived path follows the current environment. The state and auth-token files have sibling
 * .tmp and .bak paths, which the state storage uses for its atomic save.
 */
using System;
using System.IO;

namespace Modpack.Launcher.Shared;

public static class LauncherPaths
{
    public const string AppRootOverrideEnvironmentVariable = "SKYRIM_MODPACK_STUDIO_APPROOT";

    /// <summary>
    /// Not cached: each access reads the environment variable again and rebuilds the path.
    /// </summary>
    public static string AppRoot => ResolveAppRoot();

    public static string BootstrapperRoot => Path.Combine(AppRoot, "Bootstrapper");

    /// <summary>
    /// Resolves to the same folder as BootstrapperLogsRoot.
    /// </summary>
    public static string LogsRoot => Path.Combine(BootstrapperRoot, "logs");

    public static string BootstrapperLogsRoot => Path.Combine(BootstrapperRoot, "logs");

    public static string StatePath => Path.Combine(BootstrapperRoot, "state.json");

    public static string StateTempPath => StatePath + ".tmp";

    public static string StateBackupPath => StatePath + ".bak";

    public static string AuthTokenPath => Path.Combine(BootstrapperRoot, "state.auth.bin");

    public static string AuthTokenTempPath => AuthTokenPath + ".tmp";

    public static string AuthTokenBackupPath => AuthTokenPath + ".bak";

    public static string CoreRoot => Path.Combine(AppRoot, "Core");

    public static string CoreCurrentRoot => Path.Combine(CoreRoot, "current");

    /// <summary>
    /// The pending and previous Core folders are named here, but EnsureDirectories does not create
    /// them.
    /// </summary>
    public static string CorePendingRoot => Path.Combine(CoreRoot, "current.pending");

    public static string CoreBackupRoot => Path.Combine(CoreRoot, "current.previous");

    public static string CoreVersionsRoot => Path.Combine(CoreRoot, "versions");

    public static string CoreStagingRoot => Path.Combine(CoreRoot, "staging");

    public static string CoreModulesRoot => Path.Combine(CoreCurrentRoot, "modules");

    public static string CoreLogsRoot => Path.Combine(CoreRoot, "logs");

    public static string DownloadsRoot => Path.Combine(AppRoot, "Downloads");

    public static string TempRoot => Path.Combine(AppRoot, "Temp");

    /// <summary>
    /// Lives inside the modpack's own install root, not under AppRoot.
    /// </summary>
    public static string ModpackStatePath(string installRoot) => Path.Combine(installRoot, ".modpack-state.json");

    public static void EnsureDirectories()
    {
        // CreateDirectory builds any missing parents and ignores folders that already exist, so
        // the call order is not required and repeated calls are harmless.
        Directory.CreateDirectory(AppRoot);
        Directory.CreateDirectory(BootstrapperRoot);
        Directory.CreateDirectory(BootstrapperLogsRoot);
        Directory.CreateDirectory(CoreRoot);
        Directory.CreateDirectory(CoreCurrentRoot);
        Directory.CreateDirectory(CoreVersionsRoot);
        Directory.CreateDirectory(CoreStagingRoot);
        Directory.CreateDirectory(CoreModulesRoot);
        Directory.CreateDirectory(CoreLogsRoot);
        Directory.CreateDirectory(DownloadsRoot);
        Directory.CreateDirectory(TempRoot);
    }

    private static string ResolveAppRoot()
    {
        var overridePath = Environment.GetEnvironmentVariable(AppRootOverrideEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            // A relative override is resolved against the current working directory.
            return Path.GetFullPath(overridePath);
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SkyrimModpackStudio");
    }
}
