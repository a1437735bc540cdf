/*
 * Appends timestamped lines to one log file per area and per local day under the bootstrapper or
 * core log roots, using a shared lock so that writes within the process do not interleave.
 */
using System;
using System.IO;
using System.Text;

namespace Modpack.Launcher.Shared;

public static class LauncherLogService
{
    private static readonly object FileLock = new();

    public static void WriteBootstrapper(string message)
    {
        Write(LauncherPaths.BootstrapperLogsRoot, "bootstrapper", message);
    }

    public static void WriteCore(string message)
    {
        Write(LauncherPaths.CoreLogsRoot, "core", message);
    }

    private static void Write(string directory, string area, string message)
    {
        LauncherPaths.EnsureDirectories();
        Directory.CreateDirectory(directory);

        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{area}] {message}{Environment.NewLine}";
        // The file name is the area plus the local date, so a new file starts each day; timestamps
        // use local time.
        var path = Path.Combine(directory, $"{area}-{DateTime.Now:yyyy-MM-dd}.log");

        lock (FileLock)
        {
            File.AppendAllText(path, line, Encoding.UTF8);
        }
    }
}
