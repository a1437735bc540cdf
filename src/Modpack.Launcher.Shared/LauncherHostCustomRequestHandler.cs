/*
 * Async handler shape: takes a command context and bridge request, returns an optional result.
 */
using System.Threading.Tasks;

namespace Modpack.Launcher.Shared;

public delegate Task<object?> LauncherHostCustomRequestHandler(LauncherHostCommandContext context, WebBridgeRequest request);
