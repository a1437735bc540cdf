// Stand-in for the launcher backend, the sign-in and distribution service that can't be had here.
// It serves only the calls that LauncherBackendClient makes, from backend-data.json beside it (users,
// the core's and the bootstrap's versions); sessions and OAuth flows live in memory, and the core
// zip is made at start from the core folder, which holds a stand-in for the core launcher.
// Start: dotnet run --project stubs/LauncherBackend -- --urls http://127.0.0.1:5080
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Modpack.Contracts;

// Loads users, versions and the zipped core with its lowercase hex SHA-256 once, before any route
// runs, then serves every request from one in-memory session table and one OAuth flow table, both
// guarded by the single gate lock. A Bearer token in the Authorization header selects the session
// user. An OAuth flow goes from start, to the consent page, to status polls, to one exchange that
// removes it; a link flow instead ends on the consent page and never exchanges. Errors come back
// as ApiMessage JSON with Success false and the given status code.
LauncherBackendStub.Build(args).Run();

public static class LauncherBackendStub
{
    private static readonly string[] Providers = ["google", "discord"];

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = JsonSerializer.Deserialize<StubData>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "backend-data.json")), JsonSerializerOptions.Web)!;
        var coreZip = ZipFolder(Path.Combine(AppContext.BaseDirectory, "core"));
        var coreSha256 = Convert.ToHexString(SHA256.HashData(coreZip)).ToLowerInvariant();
        var sessions = new Dictionary<string, StubUser>();
        var flows = new Dictionary<string, StubFlow>();
        var gate = new object();

        StubUser? UserOf(HttpContext http)
        {
            lock (gate)
            {
                return sessions.GetValueOrDefault(TokenOf(http));
            }
        }

        string NewSession(StubUser user)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            lock (gate)
            {
                sessions[token] = user;
            }

            return token;
        }

        OAuthStartResponse StartFlow(HttpContext http, string provider, StubUser? linkUser)
        {
            var flow = new StubFlow(provider, linkUser, Guid.NewGuid().ToString("N"), DateTime.UtcNow.AddMinutes(5));
            lock (gate)
            {
                flows[flow.Id] = flow;
            }

            return new OAuthStartResponse
            {
                Success = true,
                FlowId = flow.Id,
                PollToken = flow.PollToken,
                AuthorizationUrl = $"{http.Request.Scheme}://{http.Request.Host}/oauth/consent/{flow.Id}",
                ExpiresAtUtc = flow.ExpiresAtUtc,
            };
        }

        app.MapPost("/auth/login", (LoginRequest request) =>
        {
            var user = data.Users.FirstOrDefault(x =>
                string.Equals(x.Username, request.Username, StringComparison.OrdinalIgnoreCase) && x.Password == request.Password);
            if (user is null)
            {
                return Error(401, "Неверный логин или пароль.");
            }

            return Results.Json(new AuthResponse
            {
                Success = true,
                Message = "Вход выполнен.",
                Token = NewSession(user),
                Username = user.Username,
                Roles = user.Roles,
                HasActiveSubscription = user.HasActiveSubscription,
                SubscriptionEndsAtUtc = user.SubscriptionEndsAtUtc,
            });
        });

        app.MapPost("/auth/logout", (HttpContext http) =>
        {
            lock (gate)
            {
                return sessions.Remove(TokenOf(http))
                    ? Results.Json(new ApiMessage { Success = true, Message = "Сессия завершена." })
                    : Error(401, "Сессия не найдена.");
            }
        });

        app.MapGet("/auth/me", (HttpContext http) => UserOf(http) is { } user
            ? Results.Json(new MeResponse
            {
                Authenticated = true,
                Username = user.Username,
                Roles = user.Roles,
                HasActiveSubscription = user.HasActiveSubscription,
                SubscriptionEndsAtUtc = user.SubscriptionEndsAtUtc,
            })
            : Error(401, "Сессия устарела."));

        app.MapGet("/launcher/profile", (HttpContext http, string? coreVersion) =>
        {
            if (UserOf(http) is not { } user)
            {
                return Error(401, "Сессия устарела.");
            }

            return Results.Json(new LauncherProfileResponse
            {
                Success = true,
                Message = string.Equals(coreVersion, data.CoreVersion, StringComparison.OrdinalIgnoreCase)
                    ? "Core актуален."
                    : $"Доступен core {data.CoreVersion}.",
                ServerTimeUtc = DateTime.UtcNow,
                Auth = new LauncherAuthSnapshot { Roles = user.Roles },
                Bootstrap = new LauncherBootstrapSnapshot { AvailableVersion = data.BootstrapVersion },
                Core = new LauncherProfileArtifact
                {
                    Version = data.CoreVersion,
                    DownloadUrl = $"/launcher/core/{data.CoreVersion}.zip",
                    Sha256 = coreSha256,
                },
                Features = user.Features,
            });
        });

        app.MapGet("/launcher/core/{file}", (HttpContext http, string file) =>
            UserOf(http) is null ? Error(401, "Сессия устарела.")
            : file == data.CoreVersion + ".zip" ? Results.File(coreZip, "application/zip", file)
            : Error(404, "Файл не найден."));

        app.MapGet("/oauth/{provider}/start", (HttpContext http, string provider, string? mode) =>
            Providers.Contains(provider) && mode == "login"
                ? Results.Json(StartFlow(http, provider, null))
                : Error(400, "Неизвестный OAuth provider."));

        app.MapPost("/me/external/{provider}/link/start", (HttpContext http, string provider) =>
            UserOf(http) is not { } user ? Error(401, "Сессия устарела.")
            : Providers.Contains(provider) ? Results.Json(StartFlow(http, provider, user))
            : Error(400, "Неизвестный OAuth provider."));

        // Stands in for the provider's consent page that the browser opens: visiting it completes
        // the flow, or fails it when no user is linked to the provider.
        app.MapGet("/oauth/consent/{flowId}", (string flowId) =>
        {
            lock (gate)
            {
                if (!flows.TryGetValue(flowId, out var flow) || flow.Status != "Pending" || DateTime.UtcNow > flow.ExpiresAtUtc)
                {
                    return Results.Content("Окно входа не найдено или уже закрыто.", "text/plain; charset=utf-8", null, 404);
                }

                if (flow.LinkUser is { } linkUser)
                {
                    if (!linkUser.LinkedProviders.Contains(flow.Provider))
                    {
                        linkUser.LinkedProviders.Add(flow.Provider);
                    }

                    flow.User = linkUser;
                }
                else
                {
                    flow.User = data.Users.FirstOrDefault(x => x.LinkedProviders.Contains(flow.Provider));
                }

                flow.Status = flow.User is null ? "Failed" : "Completed";
                flow.Message = flow.User is null ? $"К {flow.Provider} не привязан ни один аккаунт." : "Готово. Вернитесь в launcher.";
                return Results.Content(flow.Message, "text/plain; charset=utf-8", null, flow.User is null ? 403 : 200);
            }
        });

        app.MapGet("/oauth/launcher/status", (string flowId, string pollToken) =>
        {
            lock (gate)
            {
                if (!flows.TryGetValue(flowId, out var flow))
                {
                    return Results.Json(new LauncherOAuthStatusResponse { Status = "NotFound", Message = "Окно входа не найдено." }, statusCode: 404);
                }

                if (flow.PollToken != pollToken)
                {
                    return Results.Json(new LauncherOAuthStatusResponse { Status = "Forbidden", Message = "Неверный poll token." }, statusCode: 403);
                }

                if (flow.Status == "Pending" && DateTime.UtcNow > flow.ExpiresAtUtc)
                {
                    flow.Status = "Expired";
                    flow.Message = "Срок действия окна входа истёк.";
                }

                return Results.Json(new LauncherOAuthStatusResponse { Status = flow.Status, Message = flow.Message });
            }
        });

        app.MapPost("/oauth/launcher/exchange", (LauncherOAuthExchangeRequest request) =>
        {
            StubUser user;
            lock (gate)
            {
                if (!flows.TryGetValue(request.FlowId, out var flow) || flow.PollToken != request.PollToken
                    || flow.Status != "Completed" || flow.LinkUser is not null || flow.User is null)
                {
                    return Error(400, "Вход не завершён.");
                }

                flows.Remove(request.FlowId);
                user = flow.User;
            }

            return Results.Json(new LauncherOAuthExchangeResponse
            {
                Success = true,
                Message = "Вход выполнен.",
                AccessToken = NewSession(user),
                Username = user.Username,
                Roles = user.Roles,
                HasActiveSubscription = user.HasActiveSubscription,
                SubscriptionEndsAtUtc = user.SubscriptionEndsAtUtc,
            });
        });

        app.MapGet("/me/external", (HttpContext http) =>
        {
            if (UserOf(http) is not { } user)
            {
                return Error(401, "Сессия устарела.");
            }

            lock (gate)
            {
                return Results.Json(new ExternalAccountsResponse
                {
                    Success = true,
                    Items = user.LinkedProviders.Select(x => new ExternalAccountSummary { Provider = x }).ToList(),
                });
            }
        });

        app.MapDelete("/me/external/{provider}", (HttpContext http, string provider) =>
        {
            if (UserOf(http) is not { } user)
            {
                return Error(401, "Сессия устарела.");
            }

            lock (gate)
            {
                return user.LinkedProviders.Remove(provider)
                    ? Results.Json(new ApiMessage { Success = true, Message = $"Аккаунт {provider} отвязан." })
                    : Error(404, $"Аккаунт {provider} не привязан.");
            }
        });

        return app;
    }

    private static string TokenOf(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : string.Empty;
    }

    private static IResult Error(int statusCode, string message) =>
        Results.Json(new ApiMessage { Success = false, Message = message }, statusCode: statusCode);

    private static byte[] ZipFolder(string folder)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                zip.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace('\\', '/'));
            }
        }

        return buffer.ToArray();
    }

    private sealed class StubData
    {
        public string CoreVersion { get; set; } = string.Empty;
        public string BootstrapVersion { get; set; } = string.Empty;
        public List<StubUser> Users { get; set; } = [];
    }

    private sealed class StubUser
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public List<string> Roles { get; set; } = [];
        public List<string> Features { get; set; } = [];
        public DateTime? SubscriptionEndsAtUtc { get; set; }
        public List<string> LinkedProviders { get; set; } = [];
        public bool HasActiveSubscription => SubscriptionEndsAtUtc > DateTime.UtcNow;
    }

    private sealed class StubFlow(string provider, StubUser? linkUser, string id, DateTime expiresAtUtc)
    {
        public string Provider { get; } = provider;
        public StubUser? LinkUser { get; } = linkUser;
        public string Id { get; } = id;
        public string PollToken { get; } = Guid.NewGuid().ToString("N");
        public DateTime ExpiresAtUtc { get; } = expiresAtUtc;
        public string Status { get; set; } = "Pending";
        public string Message { get; set; } = string.Empty;
        public StubUser? User { get; set; }
    }
}
