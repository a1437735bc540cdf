/*
 * Helpers for installing packages: streaming a download to disk with progress, hashing files,
 * checking zip entry paths, extracting archives, and creating or removing uniquely named temporary
 * files and folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Modpack.Launcher.Shared;

public static class LauncherPackageInstaller
{
    public static async Task<string> DownloadAsync(
        HttpClient client,
        string url,
        string destinationPath,
        IProgress<(long ReadBytes, long? TotalBytes)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The destination directory is created before the request, so it exists even if the
        // download then fails.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

        // ResponseHeadersRead lets the body stream in chunks instead of being buffered whole; a
        // non-success status throws before the file is opened.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileMode.Create overwrites an existing file at the destination.
        await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[81920];
        long readTotal = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read == 0)
            {
                break;
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            readTotal += read;
            // Reports the running byte count and the Content-Length, which is null when the server
            // does not send it.
            progress?.Report((readTotal, total));
        }

        await output.FlushAsync(cancellationToken);
        return destinationPath;
    }

    public static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        // Returns 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static void ValidateZipArchive(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var entries = archive.Entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Name))
            .ToList();

        if (entries.Count == 0)
        {
            throw new InvalidOperationException("Downloaded archive does not contain files.");
        }

        foreach (var entry in entries)
        {
            ValidateArchiveEntryPath(entry.FullName);
        }
    }

    public static List<string> ExtractZip(string zipPath, string targetDirectory, bool cleanTarget)
    {
        // When cleanTarget is set, the whole target folder is deleted first; otherwise existing
        // files stay and clashing ones are overwritten.
        if (cleanTarget && Directory.Exists(targetDirectory))
        {
            Directory.Delete(targetDirectory, recursive: true);
        }

        Directory.CreateDirectory(targetDirectory);
        ZipFile.ExtractToDirectory(zipPath, targetDirectory, overwriteFiles: true);
        // Lists every file under the target, including any that were there before when the target
        // was not cleaned.
        return Directory.GetFiles(targetDirectory, "*", SearchOption.AllDirectories).ToList();
    }

    public static string CreateTempFilePath(string rootDirectory, string prefix, string extension)
    {
        Directory.CreateDirectory(rootDirectory);
        // "zip" becomes ".zip", ".zip" stays as it is, and a blank extension adds nothing, so the
        // result is prefix, dash, 32 hex digits and extension.
        var normalizedExtension = string.IsNullOrWhiteSpace(extension)
            ? string.Empty
            : extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension;
        return Path.Combine(rootDirectory, $"{prefix}-{Guid.NewGuid():N}{normalizedExtension}");
    }

    public static string CreateTempDirectory(string rootDirectory, string prefix)
    {
        Directory.CreateDirectory(rootDirectory);
        var path = Path.Combine(rootDirectory, $"{prefix}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(path);
        return path;
    }

    public static void DeleteFileSafe(string path)
    {
        // Does nothing if the path does not exist.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public static void DeleteDirectorySafe(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    private static void ValidateArchiveEntryPath(string entryPath)
    {
        // Backslashes are turned into slashes first. Entries are then rejected if they start with
        // a slash, contain a ".." segment at the start, middle or end, or contain a colon. For
        // example, "a\..\b" becomes "a/../b" and is rejected.
        var normalized = entryPath.Replace('\\', '/');
        if (normalized.StartsWith("/", StringComparison.Ordinal) ||
            normalized.StartsWith("../", StringComparison.Ordinal) ||
            normalized.Contains("/../", StringComparison.Ordinal) ||
            normalized.EndsWith("/..", StringComparison.Ordinal) ||
            normalized.Contains(":", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Archive entry has unsafe path: " + entryPath);
        }
    }
}
