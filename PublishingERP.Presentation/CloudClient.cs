using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Persistence;

namespace PublishingERP.Presentation;

/// <summary>Talks to the cloud server (protocol.md, ADR-055/056/057). Signs in with a user account; keeps every session read model fresh.</summary>
public sealed class CloudClient(HttpClient http, IClock clock, DeviceIdentity? device = null, string? version = null, string face = "main")
{
    private readonly HttpClient _http = http;
    private readonly IClock _clock = clock;
    public DeviceIdentity? Device { get; } = device;
    public string? ProgramVersion { get; } = version;
    /// <summary>Which face of the shell this is (the cloud admin site is the "admin" client type).</summary>
    public string Face { get; } = face;
    /// <summary>trial, active or inactive - from the last activation or sign-in.</summary>
    public string? SubscriptionStatus { get; private set; }
    public DateOnly? SubscriptionEndsOn { get; private set; }
    public ErpSession? Session { get; private set; }
    private string? _token;
    private UserAccount? _user;
    private long _version;
    private readonly object _sync = new();
    private readonly QuerySnapshot _snapshot = new();

    public UserAccount? User => _user;

    public long Version => Interlocked.Read(ref _version);

    /// <summary>False while the server is unreachable (ADR-064) - only server access is affected.</summary>
    public bool IsOnline { get; private set; } = true;

    /// <summary>Raised when the server becomes reachable or unreachable.</summary>
    public event Action<bool>? ConnectionChanged;

    private void Online(bool online)
    {
        // Raises ConnectionChanged only on a real change, so every failing call in a row of
        // failures does not fire the event again.
        if (IsOnline == online) return;
        IsOnline = online;
        ConnectionChanged?.Invoke(online);
    }

    /// <summary>Is the address a publishing ERP server? /scan is a web device, not the application, so it does not count.</summary>
    public bool Ping()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/version");
            using var response = _http.Send(request);
            if (!response.IsSuccessStatusCode) return false;
            var json = JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            // Anything else answering on the address, even with a success status, does not count
            // unless it reports protocol 2.
            return json?["protocol"]?.GetValue<int>() == CommandCodec.Protocol;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        { return false; }
    }

    public void SignOut()
    {
        // Logout is best effort: a server or domain failure still clears the local sign-in below.
        if (_token != null) { try { Send(HttpMethod.Post, "api/logout", new JsonObject(), authorized: true); } catch (Exception ex) when (ex is CloudException or Domain.DomainException) { } }
        _token = null; _user = null; Session = null;
    }

    /// <summary>The company's users (admin only), password hashes blanked - ADR-059.</summary>
    public IReadOnlyList<UserAccount> Users()
        => Send(HttpMethod.Get, "api/users", null, authorized: true)["users"]!.AsArray()
            .Select(u => JsonSerializer.Deserialize<UserAccount>(u!, CommandCodec.Json)! with { PasswordHash = "" }).ToList();

    /// <summary>A fresh pairing code and the seconds it is valid for.</summary>
    public (string Code, int Seconds) ScanPairCode()
    {
        var reply = Send(HttpMethod.Post, "api/scan/pair-code", new JsonObject(), authorized: true);
        return (reply["code"]!.GetValue<string>(), reply["seconds"]!.GetValue<int>());
    }

    /// <summary>The device that scanned a code - null while nobody has scanned it; a pending reply carries no device.</summary>
    public string? ScanPairedDevice(string code)
    {
        var reply = Send(HttpMethod.Get, "api/scan/pair-code?code=" + Uri.EscapeDataString(code), null, authorized: true);
        // A used code with no device name gives "" rather than null, so callers can tell "scanned"
        // from "still pending".
        return reply?["used"]?.GetValue<bool>() == true ? reply["device"]?.GetValue<string>() ?? "" : null;
    }

    /// <summary>The address a company PC follows to pair this server's web scanner, the code in the fragment so it is never logged.</summary>
    public string ScanPairUrl(string code) => new Uri(_http.BaseAddress!, "scan").AbsoluteUri + "#pair=" + code;

    /// <summary>Writes the company database to a file - its own "Save a copy" (ADR-061), admins only.</summary>
    public void DownloadBackup(string file)
    {
        if (_token == null) throw new CloudException("Not signed in.", CloudFailure.Server);
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/backup");
        request.Headers.Authorization = new("Bearer", _token);
        HttpResponseMessage response;
        // ResponseHeadersRead lets the backup body stream to disk instead of being buffered in
        // memory first.
        try { response = _http.Send(request, HttpCompletionOption.ResponseHeadersRead); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { Online(false); throw new CloudException(ex.Message, CloudFailure.Unreachable); }
        using (response)
        {
            Online(true);
            if (!response.IsSuccessStatusCode)
            {
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var message = (body.Length == 0 ? null : JsonNode.Parse(body)?["error"]?.GetValue<string>()) ?? response.StatusCode.ToString();
                // Refused access becomes a DomainException, the same as in Send, and other
                // failures become server errors.
                if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden) throw new Domain.DomainException(message);
                throw new CloudException(message, CloudFailure.Server);
            }
            // Writing to a ".part" file and then moving it means a failed download never leaves a
            // half-written backup under the real name.
            var temp = file + ".part";
            using (var s = File.Create(temp)) response.Content.ReadAsStream().CopyTo(s);
            File.Move(temp, file, overwrite: true);
        }
    }

    public int DeltasApplied { get; private set; }
    public int FullReloads { get; private set; }

    /// <summary>Pairs this device with a key issued by the sales site, as the fixed activation user, unsigned-in (ADR-076/077).</summary>
    public (string Company, string CompanyName) Activate(string activation)
    {
        JsonNode reply;
        try
        {
            // The activate call is unauthorized, so it works before any token exists.
            reply = Send(HttpMethod.Post, "api/activate", new JsonObject
            {
                ["activation"] = activation,
                ["protocol"] = CommandCodec.Protocol,
                ["device"] = Device?.ToJson(),
                ["version"] = ProgramVersion,
                ["face"] = Face
            }, authorized: false);
        }
        catch (Domain.DomainException ex) { throw new CloudException(ex.Message, CloudFailure.ActivationInvalid); }
        return ((string)reply["company"]!, (string)reply["name"]!);
    }

    /// <summary>Pairing on the server with the fixed activation account in one step - how the cloud admin site signs in (ADR-071).</summary>
    public void SignInActivated(string activation, string userId, string password, string? company = null)
    {
        SignIn("activation", activation, userId, password);
        // Company is set after SignIn, because SignIn clears it for any login that is not by
        // company.
        Company = company;
    }

    /// <summary>Replaces this user's own interface language (ADR-063) and refreshes the signed-in user.</summary>
    public UserAccount SetOwnLanguage(string language)
    {
        var reply = Send(HttpMethod.Post, "api/me/language", new JsonObject { ["language"] = language }, authorized: true);
        return _user = JsonSerializer.Deserialize<UserAccount>(reply["user"]!, CommandCodec.Json)! with { PasswordHash = "" };
    }

    public void SignIn(string company, string userId, string password)
        => SignIn("company", company, userId, password);

    private void SignIn(string by, string value, string userId, string password)
    {
        var reply = Send(HttpMethod.Post, "api/login", new JsonObject
        {
            [by] = value, ["user"] = userId, ["password"] = password,
            ["protocol"] = CommandCodec.Protocol,
            ["device"] = Device?.ToJson(),
            ["version"] = ProgramVersion,
            ["face"] = Face
        }, authorized: false);
        _token = (string)reply["token"]!;
        SubscriptionStatus = (string?)reply["status"];
        SubscriptionEndsOn = reply["endsOn"] is { } ends ? DateOnly.Parse((string)ends, System.Globalization.CultureInfo.InvariantCulture) : null;
        // The company code is stored trimmed and upper-cased, e.g. " ab12 " becomes "AB12".
        Company = by == "company" ? value.Trim().ToUpperInvariant() : null;
        // Password hashes are always blanked before a user is kept in memory.
        _user = JsonSerializer.Deserialize<UserAccount>(reply["user"]!, CommandCodec.Json)! with { PasswordHash = "" };
        // Clearing Session makes Refresh build a new session for this user instead of reloading
        // the previous one.
        Session = null;
        Refresh();
    }

    public string? Token => _token;

    /// <summary>Resumes a remembered session with a saved token - no sign-in page (ADR-060). Throws CloudException(SessionExpired) on a 401.</summary>
    public void Resume(string token, UserAccount user, string? status, DateOnly? endsOn)
    {
        _token = token;
        _user = user with { PasswordHash = "" };
        SubscriptionStatus = status;
        SubscriptionEndsOn = endsOn;
        // The same as SignIn: a resumed token gets a fresh session, and a 401 from Refresh
        // surfaces as SessionExpired.
        Session = null;
        Refresh();
    }

    public string? Company { get; private set; }

    public Uri? Server => _http.BaseAddress;

    /// <summary>One full snapshot round trip; the session is built once and rebuilt from the replica afterwards.</summary>
    public ErpSession Refresh()
    {
        var reply = Send(HttpMethod.Get, "api/snapshot", null, authorized: true);
        // Loading the snapshot and setting the version happen under the same lock that Apply uses,
        // so deltas never land on a half-loaded replica.
        lock (_sync)
        {
            _snapshot.Load(QuerySnapshot.FromJson(reply["snapshot"]!.GetValue<string>()));
            Interlocked.Exchange(ref _version, (long)reply["version"]!);
            FullReloads++;
            if (Session is { } current)
            {
                current.Reload();
                return current;
            }
            var session = ErpSession.Open(_snapshot.ReadOnlyStore(), _clock)
                ?? throw new CloudException("The server returned an empty company.", CloudFailure.Server);
            session.CurrentUser = _user;
            session.Gateway = new RemoteCommandGateway(this);
            session.UseUsers(new CloudUserDirectory(this));
            Session = session;
            return session;
        }
    }

    /// <summary>Applies a /command reply (and any deltas in it); false if nothing arrived because the reply was a full reload.</summary>
    public bool Apply(JsonNode? reply)
    {
        // Replies sent before any session exists are ignored; the first Refresh loads the full
        // state instead.
        if (reply?["version"] == null || Session == null) return false;
        if (reply["reload"]?.GetValue<bool>() == true) { Refresh(); return true; }
        lock (_sync)
        {
            var advanced = false;
            foreach (var change in reply["deltas"]?.AsArray() ?? [])
            {
                var version = (long)change!["version"]!;
                // Deltas the replica already holds are skipped, so replies that overlap, from a
                // command and from Listen, are harmless.
                if (version <= _version) continue;
                // A gap, e.g. replica at 7 and next delta 9, means a change was missed, so the
                // whole snapshot is reloaded.
                if (version != _version + 1) { Refresh(); return true; }   // stale replica - no merge (ADR-056)
                _snapshot.Apply(change["delta"]!.AsObject());
                Interlocked.Exchange(ref _version, version);
                advanced = true;
            }
            // Session.Reload runs once per reply, not once per delta.
            if (!advanced) return false;
            DeltasApplied++;
            Session.Reload();
            return true;
        }
    }

    /// <summary>Holds an HTTP connection open for company changes and applies every delta to the replica (ADR-056). dispatch marshals onto the UI thread.</summary>
    public async Task Listen(Action<Action> dispatch, CancellationToken token, TimeSpan? wait = null)
    {
        // The wait is sent in whole seconds, so anything under one second becomes 0.
        var seconds = (int)(wait ?? TimeSpan.FromSeconds(25)).TotalSeconds;
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, $"api/changes?since={Version}&wait={seconds}");
                request.Headers.Authorization = new("Bearer", _token);
                using var response = await _http.SendAsync(request, token);
                // An expired token ends listening for good; it is not retried.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) break;
                if (!response.IsSuccessStatusCode) { dispatch(() => Online(false)); await Task.Delay(TimeSpan.FromSeconds(5), token); continue; }
                var json = await response.Content.ReadAsStringAsync(token);
                var reply = JsonNode.Parse(json);
                // Apply runs on the UI thread through dispatch, and only when the version moved or
                // a reload was asked for.
                dispatch(() => { Online(true); if (reply?["version"]?.GetValue<long>() is { } version && (version != Version || reply["reload"] != null)) Apply(reply); });
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                dispatch(() => Online(false));
                try { await Task.Delay(TimeSpan.FromSeconds(5), token); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>Sends an application command and applies the delta in the same reply (command => result + delta in one round trip).</summary>
    internal object? Execute(System.Reflection.MethodInfo method, object?[] args)
    {
        var body = CommandCodec.EncodeCommand(method, args);
        // "since" tells the server which deltas this replica is missing, so the reply can carry
        // them.
        body["since"] = Version;
        var reply = Send(HttpMethod.Post, "api/command", body, authorized: true);
        // By now Send has already applied the reply's deltas, so the result decodes against the
        // updated session.
        return CommandCodec.DecodeResult(reply?["result"], method.ReturnType, Session);
    }

    /// <summary>Uploads a cover JPEG while its article is saved (ADR-062). The server updates the article's cover name on every replica.</summary>
    public CoverUpload UploadCover(string name, byte[] jpeg)
    {
        if (_token == null) throw new CloudException("Not signed in.", CloudFailure.Server);
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/covers?name=" + Uri.EscapeDataString(name))
        { Content = new ByteArrayContent(jpeg) };
        request.Content.Headers.ContentType = new("image/jpeg");
        request.Headers.Authorization = new("Bearer", _token);
        HttpResponseMessage response;
        try { response = _http.Send(request); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { Online(false); throw new CloudException(ex.Message, CloudFailure.Unreachable); }
        using (response) return CoverUpload.Read(response);
    }

    private JsonNode Send(HttpMethod verb, string path, JsonNode? body, bool authorized)
    {
        using var request = new HttpRequestMessage(verb, path);
        if (authorized)
        {
            if (_token == null) throw new CloudException("Not signed in.", CloudFailure.Server);
            request.Headers.Authorization = new("Bearer", _token);
        }
        if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try { response = _http.Send(request); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { Online(false); throw new CloudException(ex.Message, CloudFailure.Unreachable); }
        using (response)
        {
            Online(true);
            // 426 means the client protocol is out of date, whatever the body says.
            if (response.StatusCode == System.Net.HttpStatusCode.UpgradeRequired)
                throw new CloudException("Protocol mismatch.", CloudFailure.UpdateRequired);
            var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            JsonNode? result; try { result = json.Length == 0 ? null : JsonNode.Parse(json); }
            catch (JsonException) { throw new CloudException(response.StatusCode.ToString(), CloudFailure.Server); }
            // Deltas are applied before the status is checked, so even a failed command keeps the
            // replica current.
            if (path == "api/command") Apply(result);   // every command reply carries its delta (ADR-056)
            if (response.IsSuccessStatusCode) return result!;
            var message = result?["error"]?.GetValue<string>() ?? response.StatusCode.ToString();
            if (response.StatusCode == System.Net.HttpStatusCode.Gone) throw new CloudException(message, CloudFailure.ActivationRevoked);
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests) throw new CloudException(message, CloudFailure.TooManyAttempts);
            var limit = result?["limit"]?.GetValue<int>();
            // Error codes in the body take precedence over the 401, 403 and 422 mapping below.
            switch (result?["code"]?.GetValue<string>())
            {
                case "readonly": throw new CloudException(message, CloudFailure.ReadOnly);
                case "devices": throw new CloudException(message, CloudFailure.DeviceLimit, limit);
                case "warehouse": throw new CloudException(message, CloudFailure.WarehouseLimit, limit);
                case "pos": throw new CloudException(message, CloudFailure.PosLimit, limit);
                case "web": throw new CloudException(message, CloudFailure.WebLimit, limit);
                case "users": throw new CloudException(message, CloudFailure.UsersLimit, limit);
                case "local": throw new CloudException(message, CloudFailure.LocalCode);
                case "invalid" when !authorized && path == "api/activate": throw new CloudException(message, CloudFailure.ActivationInvalid);
            }
            // A 401 counts as an expired session only on token calls; on login or activation it is
            // a wrong-credentials DomainException.
            if (authorized && response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new CloudException(message, CloudFailure.SessionExpired);
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                or System.Net.HttpStatusCode.UnprocessableEntity)
                throw new Domain.DomainException(message);
            throw new CloudException(message, CloudFailure.Server);
        }
    }
}

/// <summary>A user's own admin over the server (ADR-071): the same users as the company database (ADR-059), read and changed through /users.</summary>
public sealed class CloudUserDirectory(CloudClient client) : IUserDirectory
{
    private readonly CloudClient _client = client;

    private const string SnapshotReadOnly = "Read-only replica: writes go to the server as commands (ADR-079).";

    public IReadOnlyList<UserAccount> All() => _client.Users();

    /// <summary>
    /// Each lookup fetches the whole user list from the server again.
    /// </summary>
    public UserAccount? Find(string userId) => All().FirstOrDefault(u => u.UserId == userId);

    public int Count() => All().Count;

    public void Add(UserAccount user) => throw new InvalidOperationException(SnapshotReadOnly);

    public void Update(UserAccount user, string byUserId, DateTime atUtc) => throw new InvalidOperationException(SnapshotReadOnly);
}

/// <summary>Sends every session command to the server instead of running it on the replica.</summary>
public sealed class RemoteCommandGateway(CloudClient client) : ICommandGateway
{
    private readonly CloudClient _client = client;

    public object? Execute(ErpSession session, Delegate operation, object?[] args, Func<object?> local)
    {
        // The method is checked against the allowed session commands before anything is sent.
        SessionCommands.Ensure(operation.Method);
        return _client.Execute(operation.Method, args);
    }
}
