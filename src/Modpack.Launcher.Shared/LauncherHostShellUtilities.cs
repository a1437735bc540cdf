/*
 * Small shell helpers: picking the start screen from the command line, building and resolving URIs
 * on the local virtual asset host, normalising OAuth provider names and opening URLs in the
 * system's default handler.
 */
using System;
using System.Diagnostics;

namespace Modpack.Launcher.Shared;

public static class LauncherHostShellUtilities
{
    public const string VirtualHost = "appassets.local";

    public static string ResolveRequestedScreen(string fallback)
    {
        var args = Environment.GetCommandLineArgs();
        // Starts at index 1 because index 0 is the executable. The first "--screen" that is
        // followed by a value wins, and a trailing "--screen" with nothing after it is ignored.
        for (var i = 1; i < args.Length; i++)
        {
            if (string.Equals(args[i], "--screen", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }
        }

        return fallback;
    }

    public static string BuildEntryUri(string entry, string screen)
    {
        return $"https://{VirtualHost}/index.html?entry={Uri.EscapeDataString(entry)}&screen={Uri.EscapeDataString(screen)}";
    }

    public static string ResolveAssetPath(string requestUri)
    {
        var uri = new Uri(requestUri);
        var relativePath = uri.AbsolutePath.TrimStart('/');
        return string.IsNullOrWhiteSpace(relativePath) ? "index.html" : relativePath;
    }

    public static string? NormalizeProvider(string? provider)
    {
        return provider?.Trim().ToLowerInvariant() switch
        {
            "google" => "google",
            "discord" => "discord",
            _ => null,
        };
    }

    public static string CultureProvider(string provider)
    {
        return provider switch
        {
            "google" => "Google",
            "discord" => "Discord",
            _ => provider,
        };
    }

    public static void OpenExternalUrl(string url)
    {
        // UseShellExecute lets the operating system open the URL with its default handler instead
        // of treating it as an executable.
        Process.Start(new ProcessStartInfo(url)
        {
            UseShellExecute = true,
        });
    }
}
