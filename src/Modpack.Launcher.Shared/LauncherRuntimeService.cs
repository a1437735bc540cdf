/*
 * Manages the on-disk lifecycle of the core launcher and starts the core, bootstrapper and game
 * processes. A core install downloads and hash-checks a zip, then extracts it into staging. It
 * copies the result into a per-version cache and stages it as pending. Pending is then swapped
 * into current, with the old current held as backup until the new one is verified.
 * RecoverCoreInstallation repairs a half-finished swap, and almost every entry point calls it
 * first so that lookups see one consistent layout. LauncherClientState is read and updated in
 * place with resolved paths and installed versions.
 */
using System.Diagnostics;
using System.Linq;
using Modpack.Contracts;

namespace Modpack.Launcher.Shared;

public static class LauncherRuntimeService
{
    /// <summary>
    /// Relative paths probed under the core root in this order; their file names alone also drive
    /// the recursive fallback search in TryResolveExecutableInDirectory.
    /// </summary>
    private static readonly string[] CoreExecutableCandidates =
    [
        "CoreLauncher.exe",
        "Modpack.CoreLauncher.exe",
        Path.Combine("core", "CoreLauncher.exe"),
        Path.Combine("core", "Modpack.CoreLauncher.exe")
    ];

    /// <summary>
    /// Same scheme for the bootstrapper, probed under the application base directory rather than
    /// the core root.
    /// </summary>
    private static readonly string[] BootstrapExecutableCandidates =
    [
        "Launcher.exe",
        "Modpack.Bootstrapper.exe",
        Path.Combine("bootstrapper", "Launcher.exe"),
        Path.Combine("bootstrapper", "Modpack.Bootstrapper.exe")
    ];

    /// <summary>
    /// Stores the running bootstrapper's own path and file version, with "1.0.0" passed as the
    /// fallback version; any interrupted core swap is repaired first.
    /// </summary>
    public static void InitializeBootstrapperState(LauncherClientState state, string currentExecutablePath)
    {
        LauncherPaths.EnsureDirectories();
        RecoverCoreInstallation();
        state.BootstrapperExecutablePath = currentExecutablePath;
        state.InstalledBootstrapVersion = LauncherVersionInfo.GetFileVersion(currentExecutablePath, "1.0.0");
    }

    /// <summary>
    /// Counterpart used by the core itself: it records its own path and version in the core fields
    /// after the same repair step.
    /// </summary>
    public static void InitializeCoreState(LauncherClientState state, string currentExecutablePath)
    {
        LauncherPaths.EnsureDirectories();
        RecoverCoreInstallation();
        state.CoreExecutablePath = currentExecutablePath;
        state.InstalledCoreVersion = LauncherVersionInfo.GetFileVersion(currentExecutablePath, "1.0.0");
    }

    /// <summary>
    /// Looks in the current core directory first; on success it caches the path and fills the
    /// version only when none is recorded, so a version written after an install is not replaced by
    /// the file version. Next it accepts a stored path whose file still exists. On failure it still
    /// yields a default path under the current root, for callers to use in messages.
    /// </summary>
    public static bool TryResolveCoreExecutablePath(LauncherClientState state, out string path)
    {
        LauncherPaths.EnsureDirectories();
        RecoverCoreInstallation();
        if (TryResolveExecutableInDirectory(LauncherPaths.CoreCurrentRoot, CoreExecutableCandidates, out path))
        {
            state.CoreExecutablePath = path;
            if (string.IsNullOrWhiteSpace(state.InstalledCoreVersion))
            {
                state.InstalledCoreVersion = LauncherVersionInfo.GetFileVersion(path, "1.0.0");
            }

            return true;
        }

        if (!string.IsNullOrWhiteSpace(state.CoreExecutablePath) && File.Exists(state.CoreExecutablePath))
        {
            path = state.CoreExecutablePath;
            return true;
        }

        path = Path.Combine(LauncherPaths.CoreCurrentRoot, "CoreLauncher.exe");
        return false;
    }

    /// <summary>
    /// Prefers the stored bootstrapper path, then candidates beside the running app; unlike the
    /// core lookup, no recovery step runs here.
    /// </summary>
    public static bool TryResolveBootstrapperExecutablePath(LauncherClientState state, out string path)
    {
        if (!string.IsNullOrWhiteSpace(state.BootstrapperExecutablePath) && File.Exists(state.BootstrapperExecutablePath))
        {
            path = state.BootstrapperExecutablePath;
            return true;
        }

        if (TryResolveExecutableInDirectory(AppContext.BaseDirectory, BootstrapExecutableCandidates, out path))
        {
            return true;
        }

        path = Path.Combine(AppContext.BaseDirectory, "Launcher.exe");
        return false;
    }

    /// <summary>
    /// Returns a usable core path, installing the profile's core only when the recorded version
    /// differs or no executable resolves. With no core in the profile, any local install is
    /// accepted. Versions match ignoring case, so "1.2.0-RC" equals "1.2.0-rc".
    /// </summary>
    public static async Task<string> EnsureCoreInstalledAsync(
        LauncherBackendClient backendClient,
        LauncherClientState state,
        LauncherProfileResponse profile,
        CancellationToken cancellationToken = default)
    {
        LauncherPaths.EnsureDirectories();
        RecoverCoreInstallation();

        if (profile.Core is null)
        {
            if (TryResolveCoreExecutablePath(state, out var resolvedCore))
            {
                return resolvedCore;
            }

            throw new InvalidOperationException("Backend did not return a core artifact and no local core installation is available.");
        }

        if (string.Equals(state.InstalledCoreVersion, profile.Core.Version, StringComparison.OrdinalIgnoreCase)
            && TryResolveCoreExecutablePath(state, out var existingCorePath))
        {
            return existingCorePath;
        }

        // The version becomes a directory name, so invalid file-name characters turn into '_':
        // "1.2:3" gives "1.2_3".
        var safeVersion = SanitizePathSegment(profile.Core.Version);
        var zipPath = LauncherPackageInstaller.CreateTempFilePath(LauncherPaths.TempRoot, $"core-{safeVersion}", ".zip");
        var stageRoot = LauncherPackageInstaller.CreateTempDirectory(LauncherPaths.CoreStagingRoot, $"core-{safeVersion}");
        var extractedRoot = Path.Combine(stageRoot, "payload");
        var cachedVersionRoot = Path.Combine(LauncherPaths.CoreVersionsRoot, safeVersion);

        try
        {
            // Downloads with the stored auth token into a temp zip; a cancellation here leaves
            // everything under the core roots untouched.
            await backendClient.DownloadAuthorizedFileAsync(
                state.ServerUrl,
                profile.Core.DownloadUrl,
                state.AuthToken,
                zipPath,
                null,
                cancellationToken);

            // The hash check runs only when the backend sent a hash, and it ignores case so upper-
            // or lowercase hex both match.
            if (!string.IsNullOrWhiteSpace(profile.Core.Sha256))
            {
                var actualSha256 = LauncherPackageInstaller.ComputeSha256(zipPath);
                if (!string.Equals(actualSha256, profile.Core.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"SHA256 mismatch for core package. Expected {profile.Core.Sha256}, got {actualSha256}.");
                }
            }

            // Order matters: the archive is validated and extracted into staging, and wrapper
            // folders are stripped. The executable must be present before the version cache or
            // pending slot is replaced, and the swap into current comes last.
            LauncherPackageInstaller.ValidateZipArchive(zipPath);
            LauncherPackageInstaller.ExtractZip(zipPath, extractedRoot, cleanTarget: true);
            var normalizedRoot = NormalizeArtifactRoot(extractedRoot);
            EnsureCoreExecutablePresent(normalizedRoot);
            MaterializeVersionCache(normalizedRoot, cachedVersionRoot);
            PreparePendingCore(cachedVersionRoot);
            ActivatePendingCore();

            // Resolves again after the swap so the state points at the real file, which may sit in
            // a subfolder of current.
            if (!TryResolveCoreExecutablePath(state, out var installedCorePath))
            {
                throw new FileNotFoundException("Core install completed but the executable was not found after the swap.", LauncherPaths.CoreCurrentRoot);
            }

            state.InstalledCoreVersion = profile.Core.Version;
            state.CoreExecutablePath = installedCorePath;
            return installedCorePath;
        }
        catch
        {
            // Any failure, cancellation included, runs recovery so a partly swapped layout settles
            // on whichever complete copy exists before the exception propagates.
            RecoverCoreInstallation();
            throw;
        }
        finally
        {
            // The temp zip and staging folder are removed on success and failure alike; the cached
            // version folder is kept.
            LauncherPackageInstaller.DeleteFileSafe(zipPath);
            LauncherPackageInstaller.DeleteDirectorySafe(stageRoot);
        }
    }

    /// <summary>
    /// Repairs the layout, resolves the core and passes the optional screen as an argument. The
    /// shell starts the process with the executable's folder as working directory.
    /// </summary>
    public static void LaunchCore(LauncherClientState state, string? screen = null)
    {
        RecoverCoreInstallation();
        if (!TryResolveCoreExecutablePath(state, out var corePath))
        {
            throw new FileNotFoundException("Core launcher is not installed locally.", LauncherPaths.CoreCurrentRoot);
        }

        var arguments = BuildScreenArguments(screen);
        Process.Start(new ProcessStartInfo
        {
            FileName = corePath,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(corePath) ?? AppContext.BaseDirectory,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// The exception carries the stored path, which may be null or stale when the fallback lookup
    /// was what failed.
    /// </summary>
    public static void LaunchBootstrapper(LauncherClientState state, string? screen = null)
    {
        if (!TryResolveBootstrapperExecutablePath(state, out var bootstrapPath))
        {
            throw new FileNotFoundException("Launcher bootstrapper executable was not found.", state.BootstrapperExecutablePath);
        }

        var arguments = BuildScreenArguments(screen);
        Process.Start(new ProcessStartInfo
        {
            FileName = bootstrapPath,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(bootstrapPath) ?? AppContext.BaseDirectory,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// The game path must be configured and must exist; the game is started with no arguments.
    /// </summary>
    public static void LaunchGame(LauncherClientState state)
    {
        if (string.IsNullOrWhiteSpace(state.GameExecutablePath) || !File.Exists(state.GameExecutablePath))
        {
            throw new FileNotFoundException("Configured game executable was not found.", state.GameExecutablePath);
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = state.GameExecutablePath,
            WorkingDirectory = Path.GetDirectoryName(state.GameExecutablePath) ?? AppContext.BaseDirectory,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// "settings" becomes --screen "settings"; null or whitespace gives an empty string, so the
    /// process gets no arguments.
    /// </summary>
    public static string BuildScreenArguments(string? screen)
    {
        return string.IsNullOrWhiteSpace(screen)
            ? string.Empty
            : "--screen " + EscapeArg(screen);
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes inner quotes, so a"b becomes "a\"b";
    /// null becomes "".
    /// </summary>
    public static string EscapeArg(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// A directory counts as complete when a candidate executable is found anywhere under it. A
    /// complete current wins and leftover pending and backup folders are discarded. Otherwise a
    /// complete pending is promoted, else backup is restored. With none complete, leftovers are
    /// cleared and an empty current is created.
    /// </summary>
    public static void RecoverCoreInstallation()
    {
        LauncherPaths.EnsureDirectories();
        var hasCurrent = TryResolveExecutableInDirectory(LauncherPaths.CoreCurrentRoot, CoreExecutableCandidates, out _);
        var hasPending = TryResolveExecutableInDirectory(LauncherPaths.CorePendingRoot, CoreExecutableCandidates, out _);
        var hasBackup = TryResolveExecutableInDirectory(LauncherPaths.CoreBackupRoot, CoreExecutableCandidates, out _);

        if (hasCurrent)
        {
            LauncherPackageInstaller.DeleteDirectorySafe(LauncherPaths.CorePendingRoot);
            LauncherPackageInstaller.DeleteDirectorySafe(LauncherPaths.CoreBackupRoot);
            return;
        }

        if (hasPending)
        {
            // Current is deleted first because Directory.Move fails when the destination already
            // exists.
            LauncherPackageInstaller.DeleteDirectorySafe(LauncherPaths.CoreCurrentRoot);
            Directory.Move(LauncherPaths.CorePendingRoot, LauncherPaths.CoreCurrentRoot);
            LauncherPackageInstaller.DeleteDirectorySafe(LauncherPaths.CoreBackupRoot);
            return;
        }

        if (hasBackup)
        {
            LauncherPackageInstaller.DeleteDirectorySafe(LauncherPaths.CoreCurrentRoot);
            Directory.Move(LauncherPaths.CoreBackupRoot, LauncherPaths.CoreCurrentRoot);
            LauncherPackageInstaller.DeleteDirectorySafe(LauncherPaths.CorePendingRoot);
            return;
        }

        LauncherPackageInstaller.DeleteDirectorySafe(LauncherPaths.CorePendingRoot);
        LauncherPackageInstaller.DeleteDirectorySafe(LauncherPaths.CoreBackupRoot);
        Directory.CreateDirectory(LauncherPaths.CoreCurrentRoot);
    }

    /// <summary>
    /// Descends while a level holds no files and exactly one subdirectory, so
    /// payload/CoreLauncher/bin resolves to bin when only bin has files. It stops at the first
    /// level with files or with zero or several subdirectories. A missing extractDir is returned
    /// unchanged.
    /// </summary>
    public static string NormalizeArtifactRoot(string extractDir)
    {
        var current = extractDir;
        while (Directory.Exists(current))
        {
            var files = Directory.GetFiles(current);
            var directories = Directory.GetDirectories(current);
            if (files.Length > 0 || directories.Length != 1)
            {
                break;
            }

            current = directories[0];
        }

        return current;
    }

    /// <summary>
    /// Throws DirectoryNotFoundException when the source is missing. With cleanTarget the
    /// destination is deleted first so stale files don't survive. The tree is then recreated,
    /// including empty folders, and every file is copied with overwrite.
    /// </summary>
    public static void CopyDirectory(string sourceDir, string destinationDir, bool cleanTarget)
    {
        if (!Directory.Exists(sourceDir))
        {
            throw new DirectoryNotFoundException(sourceDir);
        }

        if (cleanTarget && Directory.Exists(destinationDir))
        {
            Directory.Delete(destinationDir, recursive: true);
        }

        Directory.CreateDirectory(destinationDir);

        foreach (var directory in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDir, directory);
            Directory.CreateDirectory(Path.Combine(destinationDir, relativePath));
        }

        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDir, file);
            var destinationPath = Path.Combine(destinationDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            File.Copy(file, destinationPath, overwrite: true);
        }
    }

    /// <summary>
    /// Two passes: exact relative candidates in list order, then a recursive search for any .exe
    /// whose file name matches a candidate name ignoring case. The first match in enumeration order
    /// wins. On failure path is the empty string.
    /// </summary>
    public static bool TryResolveExecutableInDirectory(
        string rootDirectory,
        IEnumerable<string> candidates,
        out string path)
    {
        foreach (var candidate in candidates)
        {
            var combined = Path.Combine(rootDirectory, candidate);
            if (File.Exists(combined))
            {
                path = combined;
                return true;
            }
        }

        if (Directory.Exists(rootDirectory))
        {
            var fileNames = candidates
                .Select(Path.GetFileName)
                .Where(static x => !string.IsNullOrWhiteSpace(x))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var discovered = Directory
                .EnumerateFiles(rootDirectory, "*.exe", SearchOption.AllDirectories)
                .FirstOrDefault(file => fileNames.Contains(Path.GetFileName(file)));

            if (!string.IsNullOrWhiteSpace(discovered))
            {
                path = discovered;
                return true;
            }
        }

        path = string.Empty;
        return false;
    }

    /// <summary>
    /// Throws FileNotFoundException naming the directory when no candidate executable is found
    /// anywhere under it.
    /// </summary>
    private static void EnsureCoreExecutablePresent(string rootDirectory)
    {
        if (!TryResolveExecutableInDirectory(rootDirectory, CoreExecutableCandidates, out _))
        {
            throw new FileNotFoundException("Core archive does not contain a supported executable.", rootDirectory);
        }
    }

    /// <summary>
    /// Copies into a temp folder under the versions root. The existing version folder is deleted
    /// only after the full copy succeeds, and the temp folder is then moved into its place. A
    /// failed copy removes only the temp folder.
    /// </summary>
    private static void MaterializeVersionCache(string sourceDir, string versionRoot)
    {
        var tempDir = LauncherPackageInstaller.CreateTempDirectory(LauncherPaths.CoreVersionsRoot, "version-" + SanitizePathSegment(Path.GetFileName(versionRoot)));
        try
        {
            CopyDirectory(sourceDir, tempDir, cleanTarget: true);
            LauncherPackageInstaller.DeleteDirectorySafe(versionRoot);
            Directory.Move(tempDir, versionRoot);
        }
        catch
        {
            LauncherPackageInstaller.DeleteDirectorySafe(tempDir);
            throw;
        }
    }

    /// <summary>
    /// Pending receives its own copy so the version cache stays intact, and the copy is checked
    /// again for the executable.
    /// </summary>
    private static void PreparePendingCore(string sourceDir)
    {
        LauncherPackageInstaller.DeleteDirectorySafe(LauncherPaths.CorePendingRoot);
        CopyDirectory(sourceDir, LauncherPaths.CorePendingRoot, cleanTarget: true);
        EnsureCoreExecutablePresent(LauncherPaths.CorePendingRoot);
    }

    /// <summary>
    /// Current moves to backup and pending moves to current. If that second move fails while
    /// current is absent, backup is moved back. After the move the executable is checked, and on
    /// failure the new current is deleted and backup restored. On success the backup is removed.
    /// </summary>
    private static void ActivatePendingCore()
    {
        EnsureCoreExecutablePresent(LauncherPaths.CorePendingRoot);
        LauncherPackageInstaller.DeleteDirectorySafe(LauncherPaths.CoreBackupRoot);

        if (Directory.Exists(LauncherPaths.CoreCurrentRoot))
        {
            Directory.Move(LauncherPaths.CoreCurrentRoot, LauncherPaths.CoreBackupRoot);
        }

        try
        {
            Directory.Move(LauncherPaths.CorePendingRoot, LauncherPaths.CoreCurrentRoot);
        }
        catch
        {
            if (!Directory.Exists(LauncherPaths.CoreCurrentRoot) && Directory.Exists(LauncherPaths.CoreBackupRoot))
            {
                Directory.Move(LauncherPaths.CoreBackupRoot, LauncherPaths.CoreCurrentRoot);
            }

            throw;
        }

        try
        {
            EnsureCoreExecutablePresent(LauncherPaths.CoreCurrentRoot);
            LauncherPackageInstaller.DeleteDirectorySafe(LauncherPaths.CoreBackupRoot);
        }
        catch
        {
            LauncherPackageInstaller.DeleteDirectorySafe(LauncherPaths.CoreCurrentRoot);
            if (Directory.Exists(LauncherPaths.CoreBackupRoot))
            {
                Directory.Move(LauncherPaths.CoreBackupRoot, LauncherPaths.CoreCurrentRoot);
            }

            throw;
        }
    }

    /// <summary>
    /// Empty or whitespace gives "unknown"; otherwise each invalid file-name character becomes '_',
    /// keeping the length unchanged.
    /// </summary>
    private static string SanitizePathSegment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(value.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
    }
}
