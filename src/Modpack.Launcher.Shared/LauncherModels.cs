/*
 * Defines the launcher's persisted client state, the message shapes sent over the web bridge, and
 * helpers to load, save and version them. Load reads state.json, falls back to its .bak copy, then
 * to defaults, and merges in the auth token from separate credential storage. A token still
 * embedded in old JSON is migrated to that storage. Save stores the token first, then writes the
 * JSON to a temp file that replaces the target and rotates the old copy into the backup. Version
 * strings are normalized, and bridge payloads deserialize to a non-null object.
 */
using Modpack.Contracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Modpack.Launcher.Shared;

public sealed class LauncherClientState
{
    public const string ProductionServerUrl = "https://launcher-server.example";

    public string ServerUrl { get; set; } = ProductionServerUrl;

    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Excluded from state.json in both directions; the token lives in credential storage, and Load
    /// fills it in after deserializing.
    /// </summary>
    [JsonIgnore]
    public string AuthToken { get; set; } = string.Empty;

    public string PackageCode { get; set; } = "main";

    public string GameExecutablePath { get; set; } = string.Empty;

    public string BootstrapperExecutablePath { get; set; } = string.Empty;

    public string InstalledBootstrapVersion { get; set; } = string.Empty;

    public string CoreExecutablePath { get; set; } = string.Empty;

    public string InstalledCoreVersion { get; set; } = string.Empty;

    public List<InstalledLauncherModuleState> InstalledModules { get; set; } = new();

    public List<string> LastKnownRoles { get; set; } = new();

    public List<string> LastKnownFeatures { get; set; } = new();

    public string LastKnownBootstrapAvailableVersion { get; set; } = string.Empty;

    public string LastKnownCoreAvailableVersion { get; set; } = string.Empty;

    public bool HasActiveSubscription { get; set; }

    public DateTime? SubscriptionEndsAtUtc { get; set; }

    public string LastStatusMessage { get; set; } = string.Empty;

    public string LastErrorMessage { get; set; } = string.Empty;

    public string LastErrorDetails { get; set; } = string.Empty;

    public bool LastBackendOnline { get; set; }

    public DateTime? LastBackendCheckAtUtc { get; set; }

    public DateTime? LastSuccessfulSyncAtUtc { get; set; }
}

public sealed class InstalledLauncherModuleState
{
    public string Code { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string InstallDirectory { get; set; } = string.Empty;

    public List<string> InstalledFiles { get; set; } = new();
}

/// <summary>
/// InstalledAtUtc defaults to construction time, so a deserialized record lacking that field gets
/// the load time instead.
/// </summary>
public sealed class InstalledModpackState
{
    public long ReleaseId { get; set; }

    public string InstalledVersion { get; set; } = string.Empty;

    public string InstallRoot { get; set; } = string.Empty;

    public DateTime InstalledAtUtc { get; set; } = DateTime.UtcNow;

    public List<string> InstalledFiles { get; set; } = new();
}

public static class LauncherStateStorage
{
    /// <summary>
    /// Indented for readable files; case-insensitive so property names differing only in case still
    /// bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static LauncherClientState Load()
    {
        LauncherPaths.EnsureDirectories();

        // Primary file first, then the backup that File.Replace rotated on the previous save; if
        // both are missing or unparsable, defaults are used and no legacy token is found.
        if (!TryReadState(LauncherPaths.StatePath, out var state, out var legacyToken)
            && !TryReadState(LauncherPaths.StateBackupPath, out state, out legacyToken))
        {
            state = new LauncherClientState();
        }

        var token = LauncherCredentialStorage.LoadAuthToken();
        // A token still stored inside old state JSON moves to credential storage only when that
        // storage is empty; the next Save writes JSON without it, since the serializer ignores
        // AuthToken.
        if (string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(legacyToken))
        {
            LauncherCredentialStorage.SaveAuthToken(legacyToken);
            token = legacyToken;
        }

        state.AuthToken = token;

        return state;
    }

    public static void Save(LauncherClientState state)
    {
        LauncherPaths.EnsureDirectories();
        // The token is saved before the JSON, so a failed state write still leaves the current
        // token stored.
        LauncherCredentialStorage.SaveAuthToken(state.AuthToken);

        var json = JsonSerializer.Serialize(state, JsonOptions);
        AtomicWriteText(LauncherPaths.StatePath, LauncherPaths.StateTempPath, LauncherPaths.StateBackupPath, json);
    }

    private static bool TryReadState(string path, out LauncherClientState state, out string legacyToken)
    {
        state = new LauncherClientState();
        legacyToken = string.Empty;

        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(path);
            // A JSON literal null still counts as a successful read and yields defaults, so the
            // backup is not consulted in that case.
            state = JsonSerializer.Deserialize<LauncherClientState>(json, JsonOptions) ?? new LauncherClientState();
            // The raw JSON is parsed a second time because the JsonIgnore on AuthToken stops the
            // serializer from reading the old field.
            legacyToken = ReadLegacyAuthToken(json);
            return true;
        }
        catch
        {
            // Any read or parse failure resets both outputs and returns false, so Load moves on to
            // the next file.
            state = new LauncherClientState();
            legacyToken = string.Empty;
            return false;
        }
    }

    private static void AtomicWriteText(string targetPath, string tempPath, string backupPath, string contents)
    {
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(contents);
                writer.Flush();
                // Pushes the bytes to disk before the swap, so the replacement does not expose
                // data still held in OS buffers.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(targetPath))
            {
                // Swaps the temp file into place and moves the previous target into backupPath,
                // which becomes Load's fallback.
                File.Replace(tempPath, targetPath, backupPath, ignoreMetadataErrors: true);
                return;
            }

            // With no current target, an older backup is deleted so it cannot be read as the
            // predecessor of the freshly moved file.
            DeleteFileSafe(backupPath);
            File.Move(tempPath, targetPath);
        }
        catch
        {
            // Removes the partial temp file and rethrows, so callers still see the original error.
            DeleteFileSafe(tempPath);
            throw;
        }
    }

    private static string ReadLegacyAuthToken(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // Only a string-valued AuthToken on the root object counts; any other kind yields an
            // empty string.
            if (document.RootElement.TryGetProperty("AuthToken", out var token)
                && token.ValueKind == JsonValueKind.String)
            {
                return token.GetString() ?? string.Empty;
            }
        }
        catch
        {
            // Ignore malformed JSON here; the normal loader already has a fallback state.
        }

        return string.Empty;
    }

    private static void DeleteFileSafe(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}

public static class LauncherVersionInfo
{
    public static string GetEntryVersion(string fallback = "1.0.0")
    {
        // Every lookup is null-conditional, so a missing entry assembly or attribute falls through
        // to the fallback.
        var assembly = Assembly.GetEntryAssembly();
        // The informational version wins over the assembly name version; any +metadata it carries
        // is stripped by NormalizeVersion.
        var informationalVersion = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var fileVersion = assembly?.GetName().Version?.ToString();

        return NormalizeVersion(informationalVersion, fileVersion, fallback);
    }

    public static string GetFileVersion(string filePath, string fallback = "1.0.0")
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return fallback;
        }

        // Product version is preferred over file version, matching the order used in
        // GetEntryVersion.
        var info = FileVersionInfo.GetVersionInfo(filePath);
        return NormalizeVersion(info.ProductVersion, info.FileVersion, fallback);
    }

    private static string NormalizeVersion(string? primary, string? secondary, string fallback)
    {
        var value = primary;
        if (string.IsNullOrWhiteSpace(value))
        {
            value = secondary;
        }

        value = value?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var buildMetadataStart = value.IndexOf('+');
        if (buildMetadataStart >= 0)
        {
            value = value.Substring(0, buildMetadataStart);
        }

        if (Version.TryParse(value, out var parsed))
        {
            return parsed.Revision > 0 ? parsed.ToString(4) : parsed.ToString(parsed.Build >= 0 ? 3 : 2);
        }

        return value;
    }
}

public sealed class WebBridgeRequest
{
    public string Id { get; set; } = string.Empty;

    public string Method { get; set; } = string.Empty;

    /// <summary>
    /// Left unset, this is a default JsonElement with ValueKind Undefined, which DeserializePayload
    /// treats the same as null.
    /// </summary>
    public JsonElement Payload { get; set; }
}

public sealed class WebBridgeResponse
{
    public string Id { get; set; } = string.Empty;

    public bool Ok { get; set; }

    public object? Result { get; set; }

    public string? Error { get; set; }
}

public sealed class WebLoginPayload
{
    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}

public sealed class WebOAuthPayload
{
    public string Provider { get; set; } = string.Empty;

    public string FlowType { get; set; } = string.Empty;
}

public sealed class WebExternalPayload
{
    public string Provider { get; set; } = string.Empty;
}

public sealed class WebSettingsPayload
{
    public string GameExecutablePath { get; set; } = string.Empty;
}

public sealed class WebPathSelectionResult
{
    public string Path { get; set; } = string.Empty;
}

public static class WebBridgeJson
{
    /// <summary>
    /// Writes camelCase names and reads names case-insensitively; null members, such as Error on a
    /// successful response, are omitted.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static T DeserializePayload<T>(JsonElement payload)
    {
        // Missing or null payloads yield a fresh T from its parameterless constructor rather than
        // null, so handlers need no null check; a type without such a constructor throws here.
        if (payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return Activator.CreateInstance<T>()!;
        }

        return JsonSerializer.Deserialize<T>(payload, Options) ?? Activator.CreateInstance<T>()!;
    }
}
