using Microsoft.AspNetCore.Builder;
using Modpack.Launcher.Shared;
using Xunit;

// LauncherPaths is static and follows an environment variable, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Modpack.Launcher.Tests;

/// <summary>Points LauncherPaths at a new temporary folder for each test.</summary>
public abstract class AppRootTest : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("launcher-tests-").FullName;

    protected AppRootTest() => Environment.SetEnvironmentVariable(LauncherPaths.AppRootOverrideEnvironmentVariable, Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(LauncherPaths.AppRootOverrideEnvironmentVariable, null);
        Directory.Delete(Root, recursive: true);
    }

    protected static void WriteFile(string path, string text = "x")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}

/// <summary>The stand-in launcher backend, started in-process on a free loopback port.</summary>
public sealed class BackendFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string Url { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        _app = LauncherBackendStub.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}
