/*
 * Hosts a WPF window whose interface is a WebView2 page served from assets embedded in this
 * assembly, and relays the page's JSON messages to a shared LauncherHostController. On load, the
 * controller's shell state is set up and a WebView2 environment is created with its own user-data
 * folder. Requests to the virtual host are then answered from embedded assets, and the browser is
 * pointed at the bootstrapper entry URI. Each web message is deserialized, dispatched through the
 * controller and answered with a response carrying the same Id. The custom dispatcher accepts only
 * launcher.openCore, which refreshes remote state, installs Core and starts it.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Modpack.Contracts;
using Modpack.Launcher.Shared;

namespace Modpack.Bootstrapper;

public partial class MainWindow
{
    /// <summary>
    /// Per-user folder holding the WebView2 profile data for this window; LoadWebUiAsync creates it
    /// before building the environment.
    /// </summary>
    private static readonly string WebViewDataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SkyrimModpackStudio",
        "WebView2",
        "Bootstrapper");
    private const string DefaultScreen = "auth";

    /// <summary>
    /// Field initializers run before the constructor body, so the saved launcher state is loaded as
    /// soon as the window object is created.
    /// </summary>
    private readonly LauncherHostController _controller = new(new LauncherHostControllerOptions
    {
        Mode = "bootstrapper",
        DefaultScreen = DefaultScreen,
        RefreshMethod = "launcher.refresh",
        ExecutableNameFallback = "Launcher.exe",
        InitialState = LauncherStateStorage.Load(),
        InitializeState = LauncherRuntimeService.InitializeBootstrapperState,
        CustomDispatcher = HandleCustomRequestAsync
    });

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
        // The controller lives exactly as long as the window and is released when it closes.
        Closed += (_, _) => _controller.Dispose();
    }

    /// <summary>
    /// An async void handler is safe to leave unguarded here only because LoadWebUiAsync catches
    /// every exception itself.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadWebUiAsync();
    }

    private async Task LoadWebUiAsync()
    {
        try
        {
            _controller.InitializeShellState(Environment.ProcessPath);
            Directory.CreateDirectory(WebViewDataRoot);
            var environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: WebViewDataRoot,
                options: null);

            await Browser.EnsureCoreWebView2Async(environment);
            // DevTools and the default context menu are enabled only while a debugger is attached.
            Browser.CoreWebView2.Settings.AreDevToolsEnabled = System.Diagnostics.Debugger.IsAttached;
            Browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = System.Diagnostics.Debugger.IsAttached;
            // The filter and handlers are registered before Source is set, so the entry page
            // itself is already served by Browser_WebResourceRequested.
            Browser.CoreWebView2.AddWebResourceRequestedFilter($"https://{LauncherHostShellUtilities.VirtualHost}/*", CoreWebView2WebResourceContext.All);
            Browser.CoreWebView2.WebResourceRequested += Browser_WebResourceRequested;
            Browser.CoreWebView2.WebMessageReceived += Browser_WebMessageReceived;
            Browser.Source = new Uri(LauncherHostShellUtilities.BuildEntryUri("bootstrapper", _controller.RequestedScreen));
        }
        catch (Exception ex)
        {
            // Any setup failure, including a missing WebView2 runtime, hides the browser and shows
            // the exception message in the fallback panel.
            ShowFallback(ex);
        }
    }

    private void Browser_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            var relativePath = LauncherHostShellUtilities.ResolveAssetPath(e.Request.Uri);
            // Unknown asset paths get a plain-text 404, and exceptions thrown while resolving or
            // reading an asset get a 500 carrying the exception message.
            if (!EmbeddedWebUiAssetCatalog.TryReadAsset(GetType().Assembly, relativePath, out var bytes, out var contentType))
            {
                e.Response = CreateTextResponse("Not Found", 404, "Not Found");
                return;
            }

            var stream = new MemoryStream(bytes);
            e.Response = Browser.CoreWebView2.Environment.CreateWebResourceResponse(stream, 200, "OK", $"Content-Type: {contentType}");
        }
        catch (Exception ex)
        {
            e.Response = CreateTextResponse(ex.Message, 500, "Error");
        }
    }

    private async void Browser_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Declared outside the try so the catch can echo the Id; if deserialization fails, the
        // error response carries no recovered Id.
        string requestId = string.Empty;
        try
        {
            var request = JsonSerializer.Deserialize<WebBridgeRequest>(e.WebMessageAsJson, WebBridgeJson.Options)
                ?? throw new InvalidOperationException("Не удалось разобрать запрос WebView.");
            requestId = request.Id;
            var result = await _controller.DispatchRequestAsync(request);
            PostResponse(new WebBridgeResponse
            {
                Id = request.Id,
                Ok = true,
                Result = result
            });
        }
        catch (Exception ex)
        {
            PostResponse(new WebBridgeResponse
            {
                Id = requestId,
                Ok = false,
                Error = ex.Message
            });
        }
    }

    private static Task<object?> HandleCustomRequestAsync(LauncherHostCommandContext context, WebBridgeRequest request)
    {
        // Any other method name throws, and Browser_WebMessageReceived turns that into an Ok =
        // false response.
        return request.Method switch
        {
            "launcher.openCore" => OpenCoreAsync(context),
            _ => throw new InvalidOperationException($"Команда {request.Method} не поддерживается в {context.Mode}.")
        };
    }

    private static async Task<object?> OpenCoreAsync(LauncherHostCommandContext context)
    {
        context.RequireAuthenticatedToken();
        try
        {
            // If the refresh throws but a Core executable path can already be resolved, the error
            // is swallowed and Profile is cleared so the launch proceeds offline. If no path
            // resolves, the filter is false and the exception propagates.
            await context.RefreshRemoteStateAsync(throwOnError: true);
        }
        catch when (LauncherRuntimeService.TryResolveCoreExecutablePath(context.State, out _))
        {
            context.Profile = null;
        }

        // After an offline fallback, Profile is null, so an empty profile is passed to the install
        // check.
        var profile = context.Profile ?? new LauncherProfileResponse();
        await LauncherRuntimeService.EnsureCoreInstalledAsync(context.BackendClient!, context.State, profile);
        context.SaveState();
        LauncherRuntimeService.LaunchCore(context.State, "dashboard");
        return context.BuildActionResult("Core запущен.");
    }

    private void PostResponse(WebBridgeResponse response)
    {
        // Responses are dropped while the WebView2 core is not initialized.
        if (Browser.CoreWebView2 is null)
        {
            return;
        }

        var json = JsonSerializer.Serialize(response, WebBridgeJson.Options);
        Browser.CoreWebView2.PostWebMessageAsJson(json);
    }

    private CoreWebView2WebResourceResponse CreateTextResponse(string text, int statusCode, string reasonPhrase)
    {
        var stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
        return Browser.CoreWebView2.Environment.CreateWebResourceResponse(stream, statusCode, reasonPhrase, "Content-Type: text/plain; charset=utf-8");
    }

    private void ShowFallback(Exception ex)
    {
        Browser.Visibility = Visibility.Hidden;
        FallbackPanel.Visibility = Visibility.Visible;
        FallbackTextBlock.Text = ex.Message;
    }
}
