// A stand-in for the vendor's cloud service: the calls CloudClient, RemoteCommandGateway and
// CloudUserDirectory make (protocol 2), each doing its work through the project's own code.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.CloudService;

/// <summary>The cloud endpoints under api/. Errors are JSON {error, code} with the status codes CloudClient reads.</summary>
public static class CloudEndpoints
{
    public static void Map(WebApplication app, CloudState state)
    {
        var api = app.MapGroup("api");

        api.MapGet("version", () => Json(new JsonObject { ["protocol"] = CommandCodec.Protocol, ["server"] = "stand-in" }));

        // Pairs a device with the company whose activation code it gives (ADR-076/077).
        api.MapPost("activate", (JsonObject body) =>
        {
            if (!Speaks(body)) return Outdated();
            if (state.ByActivation((string?)body["activation"]) is not { } company)
                return Error(StatusCodes.Status401Unauthorized, "Invalid activation code.", "invalid");
            return Json(new JsonObject { ["company"] = company.Code, ["name"] = company.Name });
        });

        // A user's own id and password against the company's users; a token per session.
        api.MapPost("login", (JsonObject body) =>
        {
            if (!Speaks(body)) return Outdated();
            var byActivation = body["activation"] is not null;
            var company = byActivation ? state.ByActivation((string?)body["activation"]) : state.ByCode((string?)body["company"]);
            // An activation the server no longer knows is a revoked one.
            if (company is null)
                return byActivation ? Error(StatusCodes.Status410Gone, "Activation revoked.") : Error(StatusCodes.Status401Unauthorized, "Unknown company.");
            UserAccount user;
            try { user = company.SignIn((string?)body["user"] ?? "", (string?)body["password"] ?? ""); }
            catch (DomainException e) { return Error(StatusCodes.Status401Unauthorized, e.Message); }
            return Json(new JsonObject
            {
                ["token"] = state.Open(company, user),
                // Unpaid is "inactive", one of the statuses CloudClient names, and not a writable one.
                ["status"] = company.Paid ? SubscriptionStatus.Active : "inactive",
                ["endsOn"] = null,
                ["user"] = Public(user)
            });
        });

        api.MapPost("logout", (HttpRequest request) =>
        {
            if (Token(request) is not { } token || state.Find(token) is null) return Unauthorized();
            state.Close(token);
            return Json(new JsonObject());
        });

        api.MapGet("snapshot", (HttpRequest request) =>
        {
            if (state.Find(Token(request)) is not { } session) return Unauthorized();
            var (snapshot, version) = session.Company.Snapshot();
            return Json(new JsonObject { ["snapshot"] = snapshot, ["version"] = version });
        });

        // Every write: refused read-only while the subscription is unpaid, else run on the company's session.
        api.MapPost("command", (HttpRequest request, JsonObject body) =>
        {
            if (state.Find(Token(request)) is not { } session) return Unauthorized();
            var company = session.Company;
            var since = (long?)body["since"] ?? 0;
            try { return Json(company.Execute(body, session.User, since)); }
            catch (CloudException e) when (e.Failure == CloudFailure.ReadOnly) { return Refused(company.Changes(since), StatusCodes.Status403Forbidden, e.Message, "readonly"); }
            catch (DomainException e) { return Refused(company.Changes(since), StatusCodes.Status422UnprocessableEntity, e.Message); }
            catch (InvalidOperationException e) { return Refused(company.Changes(since), StatusCodes.Status400BadRequest, e.Message); }
        });

        // The long poll, bounded at 25 seconds, and cut short when the server stops.
        api.MapGet("changes", async (HttpRequest request, long since, int? wait, IHostApplicationLifetime lifetime) =>
        {
            if (state.Find(Token(request)) is not { } session) return Unauthorized();
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(request.HttpContext.RequestAborted, lifetime.ApplicationStopping);
            try { return Json(await session.Company.WaitForChanges(since, TimeSpan.FromSeconds(Math.Clamp(wait ?? 25, 0, 25)), stop.Token)); }
            catch (OperationCanceledException) { return Json(session.Company.Changes(since)); }
        });

        api.MapGet("users", (HttpRequest request) =>
        {
            if (state.Find(Token(request)) is not { } session) return Unauthorized();
            return Json(new JsonObject { ["users"] = new JsonArray(session.Company.Users.All().Select(u => (JsonNode?)Public(u)).ToArray()) });
        });

        api.MapPost("me/language", (HttpRequest request, JsonObject body) =>
        {
            if (Token(request) is not { } token || state.Find(token) is not { } session) return Unauthorized();
            UserAccount user;
            try { user = session.Company.SetOwnLanguage(session.User, (string?)body["language"] ?? ""); }
            catch (DomainException e) { return Error(StatusCodes.Status422UnprocessableEntity, e.Message); }
            state.Replace(token, session with { User = user });
            return Json(new JsonObject { ["user"] = Public(user) });
        });

        api.MapPost("scan/pair-code", (HttpRequest request) =>
        {
            if (state.Find(Token(request)) is not { } session) return Unauthorized();
            return Json(new JsonObject { ["code"] = state.IssuePairCode(session.Company), ["seconds"] = CloudState.PairSeconds });
        });

        api.MapGet("scan/pair-code", (HttpRequest request, string code) =>
        {
            if (state.Find(Token(request)) is not { } session) return Unauthorized();
            if (state.FindPairCode(session.Company, code) is not { } pair) return Error(StatusCodes.Status404NotFound, "Unknown code.");
            return Json(new JsonObject { ["used"] = pair.Device is not null, ["device"] = pair.Device });
        });

        // The phone's side of pairing: the scanner page sends the code from its address and its device name.
        api.MapPost("scan/pair", (JsonObject body) => state.UsePairCode((string?)body["code"] ?? "", (string?)body["device"] ?? "")
            ? Json(new JsonObject { ["paired"] = true })
            : Error(StatusCodes.Status410Gone, "The code is used or out of date."));

        // The company database as pg_dump writes it, through the project's DatabaseAdmin; admins only (ADR-061).
        api.MapGet("backup", (HttpRequest request) =>
        {
            if (state.Find(Token(request)) is not { } session) return Unauthorized();
            if (!session.User.IsAdmin) return Error(StatusCodes.Status403Forbidden, "Administrators only.");
            var company = session.Company;
            var file = Path.Combine(Path.GetTempPath(), $"{company.Database}_{Guid.NewGuid():N}.backup");
            state.Admin.Backup(company.Database, file);
            var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 81920, FileOptions.DeleteOnClose);
            return Results.File(stream, "application/octet-stream", $"{company.Database}_{state.Clock.UtcNow:yyyyMMdd_HHmmss}.backup");
        });

        // A cover as CoverImaging made it, kept under the company and served back from the address it is given.
        api.MapPost("covers", async (HttpRequest request, string name) =>
        {
            if (state.Find(Token(request)) is not { } session) return Unauthorized();
            if (request.ContentType != "image/jpeg") return Error(StatusCodes.Status415UnsupportedMediaType, "JPEG only.");
            if (!CoverNames.SafeCode(name)) return Error(StatusCodes.Status400BadRequest, "Not a cover name.");
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var bytes = body.ToArray();
            var folder = Directory.CreateDirectory(Path.Combine(state.CoversFolder, session.Company.Code)).FullName;
            await File.WriteAllBytesAsync(Path.Combine(folder, name + ".jpg"), bytes);
            var url = $"{state.CoversAddress?.TrimEnd('/') ?? $"{request.Scheme}://{request.Host}"}/covers/{session.Company.Code}/{name}.jpg";
            return Json(new JsonObject { ["url"] = url, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)), ["bytes"] = bytes.Length });
        });

        app.MapGet("covers/{company}/{file}", (string company, string file) =>
        {
            var path = Path.Combine(state.CoversFolder, company, file);
            return CoverNames.SafeCode(company) && CoverNames.SafeCode(Path.GetFileNameWithoutExtension(file)) && File.Exists(path)
                ? Results.File(path, "image/jpeg")
                : Results.NotFound();
        });
    }

    /// <summary>A user as the client keeps one: never with its password hash.</summary>
    private static JsonNode Public(UserAccount user) => JsonSerializer.SerializeToNode(user with { PasswordHash = "" }, CommandCodec.Json)!;

    private static bool Speaks(JsonObject body) => body["protocol"] is JsonValue v && v.TryGetValue<int>(out var p) && p == CommandCodec.Protocol;

    private static string? Token(HttpRequest request)
        => request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;

    internal static IResult Json(JsonNode node, int status = StatusCodes.Status200OK)
        => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);

    internal static IResult Error(int status, string message, string? code = null)
        => Json(new JsonObject { ["error"] = message, ["code"] = code }, status);

    /// <summary>A refused command still carries the version and deltas, which the client applies before it reads the refusal.</summary>
    private static IResult Refused(JsonObject changes, int status, string message, string? code = null)
    {
        changes["error"] = message;
        changes["code"] = code;
        return Json(changes, status);
    }

    private static IResult Unauthorized() => Error(StatusCodes.Status401Unauthorized, "Not signed in.");

    private static IResult Outdated() => Error(StatusCodes.Status426UpgradeRequired, "Protocol mismatch.");
}
