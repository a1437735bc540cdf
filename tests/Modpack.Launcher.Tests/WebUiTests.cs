/*
 * Checks that the Bootstrapper assembly carries each web UI file as a resource with the expected
 * content type, and that index.html refers to every other file by name.
 */
using System.Reflection;
using System.Text;
using Modpack.Launcher.Shared;
using Xunit;

namespace Modpack.Launcher.Tests;

public class WebUiTests
{
    [Fact]
    public void BootstrapperEmbedsEveryCatalogFileAndIndexLoadsThem()
    {
        // The Bootstrapper's assembly is only loaded to read its resources; WPF is not started.
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Launcher.dll"));
        // Maps each asset name to the exact content type the catalog must report; index.html must
        // stay first, because the last check skips the first key.
        var files = new Dictionary<string, string>
        {
            ["index.html"] = "text/html; charset=utf-8",
            ["styles.css"] = "text/css; charset=utf-8",
            ["components.css"] = "text/css; charset=utf-8",
            ["app-utils.js"] = "application/javascript; charset=utf-8",
            ["app-state.js"] = "application/javascript; charset=utf-8",
            ["app-bridge.js"] = "application/javascript; charset=utf-8",
            ["app-render.js"] = "application/javascript; charset=utf-8",
            ["app-actions.js"] = "application/javascript; charset=utf-8",
            ["app.js"] = "application/javascript; charset=utf-8",
        };

        foreach (var (name, expectedType) in files)
        {
            // Each name is looked up as a path with a leading slash, and the name also serves as
            // the failure message.
            Assert.True(EmbeddedWebUiAssetCatalog.TryReadAsset(assembly, "/" + name, out var bytes, out var contentType), name);
            Assert.Equal(expectedType, contentType);
            Assert.NotEmpty(bytes);
        }

        EmbeddedWebUiAssetCatalog.TryReadAsset(assembly, "index.html", out var index, out _);
        var html = Encoding.UTF8.GetString(index);
        // Each name other than index.html must appear wrapped in double quotes, such as "app.js".
        Assert.All(files.Keys.Skip(1), name => Assert.Contains($"\"{name}\"", html));
    }
}
