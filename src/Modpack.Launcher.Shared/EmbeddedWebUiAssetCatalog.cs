/*
 * Serves a fixed set of web UI files that are embedded as manifest resources in an assembly. A
 * requested path is normalized and looked up in a whitelist that maps it to a resource name. The
 * resource is then read fully into a byte array and paired with a content type picked by file
 * extension. Paths outside the whitelist, and resources the assembly does not contain, give false
 * with an empty array and a generic binary content type.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Modpack.Launcher.Shared;

public static class EmbeddedWebUiAssetCatalog
{
    /// <summary>
    /// Only these keys can be served, and lookup ignores case, so "App.JS" finds the same resource
    /// as "app.js".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AssetNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["index.html"] = "EmbeddedWebUi.index.html",
        ["components.css"] = "EmbeddedWebUi.components.css",
        ["styles.css"] = "EmbeddedWebUi.styles.css",
        ["app.js"] = "EmbeddedWebUi.app.js",
        ["app-state.js"] = "EmbeddedWebUi.app-state.js",
        ["app-utils.js"] = "EmbeddedWebUi.app-utils.js",
        ["app-bridge.js"] = "EmbeddedWebUi.app-bridge.js",
        ["app-render.js"] = "EmbeddedWebUi.app-render.js",
        ["app-actions.js"] = "EmbeddedWebUi.app-actions.js"
    };

    private static readonly IReadOnlyDictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".js"] = "application/javascript; charset=utf-8"
    };

    public static bool TryReadAsset(Assembly assembly, string relativePath, out byte[] bytes, out string contentType)
    {
        var normalized = NormalizePath(relativePath);
        // Any path not listed, such as "js/app.js" or "../index.html", is rejected here before the
        // assembly is touched.
        if (!AssetNames.TryGetValue(normalized, out var logicalName))
        {
            bytes = Array.Empty<byte>();
            contentType = "application/octet-stream";
            return false;
        }

        using var stream = OpenResourceStream(assembly, logicalName);
        if (stream is null)
        {
            bytes = Array.Empty<byte>();
            contentType = "application/octet-stream";
            return false;
        }

        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        bytes = ms.ToArray();
        // The extension comes from the normalized key. Every current key ends in .html, .css or
        // .js, so the octet-stream fallback only matters for keys added later with another
        // extension.
        contentType = ContentTypes.TryGetValue(Path.GetExtension(normalized), out var resolved)
            ? resolved
            : "application/octet-stream";
        return true;
    }

    private static Stream? OpenResourceStream(Assembly assembly, string logicalName)
    {
        // The bare logical name is tried first, then the same name prefixed with the assembly's
        // simple name. For an assembly named Launcher, the second try is
        // "Launcher.EmbeddedWebUi.app.js".
        return assembly.GetManifestResourceStream(logicalName)
               ?? assembly.GetManifestResourceStream($"{assembly.GetName().Name}.{logicalName}");
    }

    private static string NormalizePath(string? relativePath)
    {
        // Only null, empty or whitespace input maps to index.html. Otherwise " /app.js " becomes
        // "app.js" and "\\styles.css" becomes "styles.css", while "/" alone becomes an empty
        // string that no key matches.
        var value = string.IsNullOrWhiteSpace(relativePath) ? "index.html" : relativePath.Trim();
        return value.TrimStart('/', '\\').Replace('\\', '/');
    }
}
