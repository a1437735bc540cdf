/*
 * Tests of the shared launcher library that need no backend. They cover state-file storage with
 * its backup and token handling, core folder recovery and lookup, zip checking and extraction, the
 * launcher status in snapshots, dated logs, and small URL, version and shell helpers.
 */
using System.IO.Compression;
using System.Text.Json;
using Modpack.Contracts;
using Modpack.Launcher.Shared;
using Xunit;

namespace Modpack.Launcher.Tests;

public class StateStorageTests : AppRootTest
{
    [Fact]
    public void SaveThenLoadKeepsStateAndNeverWritesTheToken()
    {
        // This state has no token, so the save must work on every OS.
        LauncherStateStorage.Save(new LauncherClientState { ServerUrl = "http://127.0.0.1:5080", Username = "player", LastKnownRoles = ["player"] });

        var loaded = LauncherStateStorage.Load();
        Assert.Equal("http://127.0.0.1:5080", loaded.ServerUrl);
        Assert.Equal("player", loaded.Username);
        Assert.Equal(["player"], loaded.LastKnownRoles);

        // On Windows the token goes into credential storage and comes back on load; elsewhere Save
        // throws. In both cases state.json must never contain the token text.
        loaded.AuthToken = "secret-token";
        if (OperatingSystem.IsWindows())
        {
            LauncherStateStorage.Save(loaded);
            Assert.Equal("secret-token", LauncherStateStorage.Load().AuthToken);
        }
        else
        {
            Assert.Throws<PlatformNotSupportedException>(() => LauncherStateStorage.Save(loaded));
        }

        Assert.DoesNotContain("secret-token", File.ReadAllText(LauncherPaths.StatePath));
    }

    [Fact]
    public void BrokenStateFallsBackToBackupThenDefaults()
    {
        // After two saves the backup holds the earlier one, so with state.json corrupted, Load
        // returns first, not second.
        LauncherStateStorage.Save(new LauncherClientState { Username = "first" });
        LauncherStateStorage.Save(new LauncherClientState { Username = "second" });
        File.WriteAllText(LauncherPaths.StatePath, "{ not json");

        Assert.Equal("first", LauncherStateStorage.Load().Username);

        // When both files are unreadable, Load falls back to a default state whose server URL is
        // the production one.
        File.WriteAllText(LauncherPaths.StateBackupPath, "{ not json");
        Assert.Equal(LauncherClientState.ProductionServerUrl, LauncherStateStorage.Load().ServerUrl);
    }

    [Fact]
    public void TokenLeftInOldStateMovesIntoCredentialStorage()
    {
        // An older state file that keeps the token in plain JSON. On Windows, Load moves the token
        // into credential storage; elsewhere Load throws instead.
        WriteFile(LauncherPaths.StatePath, """{ "Username": "player", "AuthToken": "legacy-token" }""");

        if (OperatingSystem.IsWindows())
        {
            Assert.Equal("legacy-token", LauncherStateStorage.Load().AuthToken);
            Assert.Equal("legacy-token", LauncherCredentialStorage.LoadAuthToken());
        }
        else
        {
            Assert.Throws<PlatformNotSupportedException>(() => LauncherStateStorage.Load());
        }
    }
}

public class CoreFilesTests : AppRootTest
{
    [Fact]
    public void RecoverMakesPendingOrElsePreviousTheCurrentCore()
    {
        // When both pending and backup exist, pending becomes current and both folders are
        // removed. The second round, with no current folder and only a backup, restores the
        // backup.
        LauncherPaths.EnsureDirectories();
        WriteFile(Path.Combine(LauncherPaths.CorePendingRoot, "CoreLauncher.exe"), "pending");
        WriteFile(Path.Combine(LauncherPaths.CoreBackupRoot, "CoreLauncher.exe"), "previous");

        LauncherRuntimeService.RecoverCoreInstallation();
        Assert.Equal("pending", File.ReadAllText(Path.Combine(LauncherPaths.CoreCurrentRoot, "CoreLauncher.exe")));
        Assert.False(Directory.Exists(LauncherPaths.CorePendingRoot));
        Assert.False(Directory.Exists(LauncherPaths.CoreBackupRoot));

        Directory.Delete(LauncherPaths.CoreCurrentRoot, recursive: true);
        WriteFile(Path.Combine(LauncherPaths.CoreBackupRoot, "CoreLauncher.exe"), "previous");
        LauncherRuntimeService.RecoverCoreInstallation();
        Assert.Equal("previous", File.ReadAllText(Path.Combine(LauncherPaths.CoreCurrentRoot, "CoreLauncher.exe")));
    }

    [Fact]
    public void ResolvesCoreInSubfolderAndRefusesMissingGame()
    {
        var state = new LauncherClientState();
        // An empty state with no core on disk resolves to false.
        Assert.False(LauncherRuntimeService.TryResolveCoreExecutablePath(state, out _));

        // An executable with a different name, nested deeper under the current core folder, is
        // still found, and its path is stored back into the state.
        var nested = Path.Combine(LauncherPaths.CoreCurrentRoot, "bin", "x64", "Modpack.CoreLauncher.exe");
        WriteFile(nested);
        Assert.True(LauncherRuntimeService.TryResolveCoreExecutablePath(state, out var path));
        Assert.Equal(nested, path);
        Assert.Equal(nested, state.CoreExecutablePath);

        // A game path that does not exist makes LaunchGame throw FileNotFoundException.
        state.GameExecutablePath = Path.Combine(Root, "missing.exe");
        Assert.Throws<FileNotFoundException>(() => LauncherRuntimeService.LaunchGame(state));
    }
}

public class PackageInstallerTests : AppRootTest
{
    /// <summary>
    /// Each file entry holds its own name as content. Names ending in a slash become folder entries
    /// with no content.
    /// </summary>
    private string Zip(params string[] entries)
    {
        var path = LauncherPackageInstaller.CreateTempFilePath(Root, "test", "zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(entry.EndsWith('/') ? string.Empty : entry);
        }

        return path;
    }

    [Fact]
    public void ValidateRefusesUnsafePathsAndArchivesWithoutFiles()
    {
        LauncherPackageInstaller.ValidateZipArchive(Zip("core/CoreLauncher.exe"));

        // One valid entry does not save an archive that also holds a path climbing out with "..".
        // The error message names the bad entry. A drive-rooted path and an archive holding only
        // folders are refused too.
        var unsafePath = Assert.Throws<InvalidOperationException>(() => LauncherPackageInstaller.ValidateZipArchive(Zip("ok.txt", "../x.exe")));
        Assert.Contains("../x.exe", unsafePath.Message);
        Assert.Throws<InvalidOperationException>(() => LauncherPackageInstaller.ValidateZipArchive(Zip("C:/x.exe")));
        Assert.Throws<InvalidOperationException>(() => LauncherPackageInstaller.ValidateZipArchive(Zip("only/", "folders/")));
    }

    [Fact]
    public void ExtractWithCleanTargetReplacesWhatWasThere()
    {
        var target = Path.Combine(Root, "target");
        WriteFile(Path.Combine(target, "old.txt"));

        // cleanTarget deletes what was already in the target. The result lists full paths of the
        // extracted files, and the SHA-256 hex is 64 characters, two for each of 32 bytes.
        var files = LauncherPackageInstaller.ExtractZip(Zip("a/new.txt"), target, cleanTarget: true);

        Assert.Equal([Path.Combine(target, "a", "new.txt")], files);
        Assert.False(File.Exists(Path.Combine(target, "old.txt")));
        Assert.Equal(64, LauncherPackageInstaller.ComputeSha256(files[0]).Length);
    }
}

public class SnapshotAndLogTests : AppRootTest
{
    [Fact]
    public void StatusIsMissingUpdateOrReady()
    {
        // Traces the three statuses. With no core file the status is missing, with progress 0 and
        // an empty CoreVersion even though InstalledCoreVersion says 1.0.0. Once the file exists,
        // 1.0.0 against 1.1.0 gives update. Equal versions give ready at 100.
        var state = new LauncherClientState { InstalledCoreVersion = "1.0.0", Username = "player" };
        var profile = new LauncherProfileResponse { Core = new LauncherProfileArtifact { Version = "1.1.0" } };

        var missing = LauncherHostSnapshotFactory.Create("bootstrapper", "auth", state, null, profile).Launcher;
        Assert.Equal(("missing", "Core is not installed", 0, string.Empty), (missing.Status, missing.StatusText, missing.Progress, missing.CoreVersion));
        Assert.StartsWith("Core will be downloaded", missing.ProgressMeta);
        Assert.Equal("1.1.0", missing.AvailableCoreVersion);

        WriteFile(Path.Combine(LauncherPaths.CoreCurrentRoot, "CoreLauncher.exe"));
        var update = LauncherHostSnapshotFactory.Create("bootstrapper", "auth", state, null, profile).Launcher;
        Assert.Equal(("update", "Update available", 0), (update.Status, update.StatusText, update.Progress));
        Assert.StartsWith("Installed: 1.0.0. Available: 1.1.0.", update.ProgressMeta);

        profile.Core.Version = "1.0.0";
        var snapshot = LauncherHostSnapshotFactory.Create("bootstrapper", "auth", state, null, profile);
        Assert.Equal(("ready", "Ready to launch", 100), (snapshot.Launcher.Status, snapshot.Launcher.StatusText, snapshot.Launcher.Progress));
        Assert.Equal(("Installed locally: 1.0.0", "1.0.0", LauncherPaths.CoreCurrentRoot), (snapshot.Launcher.ProgressMeta, snapshot.Launcher.CoreVersion, snapshot.Launcher.InstallPath));
        // A username alone does not count as signed in without a token, and the last-sync text
        // shows -- when no sync has happened.
        Assert.Equal(("player", false, "--"), (snapshot.Session.Username, snapshot.Session.Authenticated, snapshot.Launcher.LastSyncText));
    }

    [Fact]
    public void WriteCoreAppendsToDatedLog()
    {
        LauncherLogService.WriteCore("first");
        LauncherLogService.WriteCore("second");

        // The log file is named by the local date as yyyy-MM-dd. Each WriteCore call appends one
        // line ending in [core] and its message.
        var lines = File.ReadAllLines(Path.Combine(LauncherPaths.CoreLogsRoot, $"core-{DateTime.Now:yyyy-MM-dd}.log"));
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("[core] second", lines[1]);
    }
}

public class HelperTests
{
    [Fact]
    public void VersionDropsBuildMetadataOrFallsBack()
    {
        // A file that does not exist yields the fallback version.
        Assert.Equal("9.9.9", LauncherVersionInfo.GetFileVersion(Path.Combine(AppContext.BaseDirectory, "missing.dll"), "9.9.9"));
        Assert.Equal("1.0.0", LauncherVersionInfo.GetFileVersion(typeof(LoginRequest).Assembly.Location, "9.9.9"));
    }

    [Fact]
    public void ServerUrlsAreNormalizedAndCombined()
    {
        // Whitespace and a trailing slash are stripped. Both the localhost:5055 address and an
        // empty value map to the production URL.
        Assert.Equal("http://127.0.0.1:5080", LauncherBackendClient.NormalizeServerUrl(" http://127.0.0.1:5080/ "));
        Assert.Equal(LauncherClientState.ProductionServerUrl, LauncherBackendClient.NormalizeServerUrl("http://localhost:5055/"));
        Assert.Equal(LauncherClientState.ProductionServerUrl, LauncherBackendClient.NormalizeServerUrl(""));
        // A relative path is joined to the server without a doubled slash, while an absolute URL
        // is kept as given.
        Assert.Equal("http://127.0.0.1:5080/launcher/core.zip", LauncherBackendClient.BuildAbsoluteUrl("http://127.0.0.1:5080/", "/launcher/core.zip"));
        Assert.Equal("https://cdn.example/core.zip", LauncherBackendClient.BuildAbsoluteUrl("http://127.0.0.1:5080", "https://cdn.example/core.zip"));
    }

    [Fact]
    public void ShellHelpersResolvePathsProvidersAndPayloads()
    {
        // The screen value is URL-escaped, so its space becomes %20. ResolveAssetPath drops the
        // query and maps the site root to index.html.
        Assert.Equal("https://appassets.local/index.html?entry=bootstrapper&screen=dash%20board", LauncherHostShellUtilities.BuildEntryUri("bootstrapper", "dash board"));
        Assert.Equal("app.js", LauncherHostShellUtilities.ResolveAssetPath("https://appassets.local/app.js?v=1"));
        Assert.Equal("index.html", LauncherHostShellUtilities.ResolveAssetPath("https://appassets.local/"));
        // NormalizeProvider trims and lower-cases, and gives null for a provider it does not know.
        // CultureProvider capitalizes the name for display.
        Assert.Equal("google", LauncherHostShellUtilities.NormalizeProvider(" Google "));
        Assert.Null(LauncherHostShellUtilities.NormalizeProvider("steam"));
        Assert.Equal("Discord", LauncherHostShellUtilities.CultureProvider("discord"));
        // A path climbing out with .. is refused, and the content type still comes out as
        // application/octet-stream.
        Assert.False(EmbeddedWebUiAssetCatalog.TryReadAsset(typeof(HelperTests).Assembly, "../secret.txt", out _, out var contentType));
        Assert.Equal("application/octet-stream", contentType);
        // A default, undefined JsonElement deserializes to a payload whose Username is empty
        // rather than null.
        Assert.Equal(string.Empty, WebBridgeJson.DeserializePayload<WebLoginPayload>(default(JsonElement)).Username);
    }
}
