/*
 * Keeps the launcher's auth token on disk, encrypted with Windows DPAPI for the current user plus
 * a fixed entropy value. Saving writes a temp file and swaps it into place, keeping the previous
 * file as a backup. Loading tries the main file first and then the backup, so an unreadable main
 * file falls back to the older token. Load failures give an empty string, while save failures
 * propagate to the caller.
 */
using System.Security.Cryptography;
using System.Text;

namespace Modpack.Launcher.Shared;

public static class LauncherCredentialStorage
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy. With a different value, saved tokens fail
    /// to decrypt and load as empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SkyrimModpackStudio.AuthToken.v1");

    public static string LoadAuthToken()
    {
        foreach (var path in new[] { LauncherPaths.AuthTokenPath, LauncherPaths.AuthTokenBackupPath })
        {
            var value = TryLoadProtectedToken(path);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    public static void SaveAuthToken(string? token)
    {
        LauncherPaths.EnsureDirectories();
        // A null or blank token means sign-out: the temp, main and backup files are all removed.
        if (string.IsNullOrWhiteSpace(token))
        {
            DeleteAuthToken();
            return;
        }

        // On other platforms saving throws, while loading just returns empty.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Protected local token storage requires Windows DPAPI.");
        }

        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(token),
            Entropy,
            DataProtectionScope.CurrentUser);
        AtomicWriteBytes(
            LauncherPaths.AuthTokenPath,
            LauncherPaths.AuthTokenTempPath,
            LauncherPaths.AuthTokenBackupPath,
            protectedBytes);
    }

    public static void DeleteAuthToken()
    {
        DeleteFileSafe(LauncherPaths.AuthTokenTempPath);
        DeleteFileSafe(LauncherPaths.AuthTokenPath);
        DeleteFileSafe(LauncherPaths.AuthTokenBackupPath);
    }

    private static string TryLoadProtectedToken(string path)
    {
        try
        {
            // The platform check comes before any DPAPI call, so on other platforms existing files
            // are ignored.
            if (!File.Exists(path) || !OperatingSystem.IsWindows())
            {
                return string.Empty;
            }

            var protectedBytes = File.ReadAllBytes(path);
            if (protectedBytes.Length == 0)
            {
                return string.Empty;
            }

            var unprotectedBytes = ProtectedData.Unprotect(
                protectedBytes,
                Entropy,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(unprotectedBytes);
        }
        catch
        {
            // IO, DPAPI and decoding errors all become empty, which makes LoadAuthToken move on to
            // the backup file.
            return string.Empty;
        }
    }

    private static void AtomicWriteBytes(string targetPath, string tempPath, string backupPath, byte[] contents)
    {
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(contents, 0, contents.Length);
                // Flush(true) asks the OS to write the bytes through to disk before the temp file
                // is swapped in.
                stream.Flush(true);
            }

            if (File.Exists(targetPath))
            {
                // Replace moves the temp file over the target and keeps the former target as the
                // backup in one call.
                File.Replace(tempPath, targetPath, backupPath, ignoreMetadataErrors: true);
            }
            else
            {
                // On a first write there is no previous token, so any old backup is deleted and
                // cannot be loaded in place of the new file.
                DeleteFileSafe(backupPath);
                File.Move(tempPath, targetPath);
            }
        }
        catch
        {
            // The half-written temp file is removed, then the original exception is rethrown.
            DeleteFileSafe(tempPath);
            throw;
        }
    }

    private static void DeleteFileSafe(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
