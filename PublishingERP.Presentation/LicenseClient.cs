// ---------------------------------------------------------------------------
// LicenseClient — both sides of /api/license, plus the cover upload.
//
// HttpClient owned by the caller, and testable by handing it a fake.
//
// A server's refusal surfaces as a LicenseException carrying WHICH refusal
// it was; a failure to REACH the server is reported as Unreachable.
// ---------------------------------------------------------------------------

using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// A licence call, refused — already translated.  Every caller must explain
/// the refusal; <see cref="Display"/> gives the text to show for it.
/// </summary>
public sealed class LicenseException : Exception
{
    public LicenseException(LicenseFailure failure, string message, int? limit = null) : base(message)
    {
        Failure = failure;
        Limit = limit;
    }
    public LicenseFailure Failure { get; }
    public int? Limit { get; }

    /// <summary>
    /// A missing limit is shown as 0 in the device and warehouse messages.
    /// </summary>
    public string Display => Failure switch
    {
        LicenseFailure.InvalidCode => Texts.Get("Cloud.Activation.Wrong"),
        LicenseFailure.TooManyAttempts => Texts.Get("Cloud.Activation.Locked"),
        LicenseFailure.DeviceLimit => Texts.Format("License.DeviceLimit", Limit ?? 0),
        LicenseFailure.WarehouseLimit => WarehouseLicense.Refusal(Limit ?? 0),
        LicenseFailure.Released => Texts.Get("License.Released"),
        LicenseFailure.CloudCode => Texts.Get("License.CloudCode"),
        LicenseFailure.Unreachable => Texts.Get("License.Unreachable"),
        // Any other refusal: the server's message, wrapped.
        _ => Texts.Format("Cloud.ServerError", ErrorText.Of(Message)),
    };
}

public sealed class LicenseClient
{
    private readonly HttpClient _http;

    public LicenseClient(HttpClient http) => _http = http;

    public SignedLicense Activate(string code, DeviceIdentity device, string version, string face = "main") =>
        Post("api/license/activate", new()
        {
            ["activation"] = code,
            ["device"] = device.ToJson(),
            ["version"] = version,
            ["protocol"] = 2,
            // Which window was asking.
            ["face"] = face,
        });

    public SignedLicense Check(SignedLicense current, DeviceIdentity device, string version) =>
        Post("api/license/check", new()
        {
            ["license"] = current.ToJson(),
            ["device"] = device.ToJson(),
            ["version"] = version,
            ["protocol"] = 2,
        });

    /// <summary>
    /// Uploads a JPEG cover, sending the activation code and, when present,
    /// the signed licence and device so the cloud can recognise this install.
    /// </summary>
    public CoverUpload UploadCover(LicenseState state, DeviceIdentity device, string name, byte[] jpeg)
    {
        // Activation is how the CLOUD recognises the buyer; the signed
        // licence is how it is shown that the set is this install's.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/covers?name=" + Uri.EscapeDataString(name))
        {
            Content = new ByteArrayContent(jpeg),
        };
        req.Content.Headers.ContentType = new("image/jpeg");
        // An empty or null code sends no activation header at all.
        if (state.Code is { Length: > 0 } code) req.Headers.TryAddWithoutValidation("X-Raqeem-Activation", code);
        // Licence and device headers travel together, and only when a server-signed licence is
        // held.
        if (state.Server is { } license)
        {
            // The licence and device are sent as base64 of their JSON text so they fit in a header
            // value.
            req.Headers.TryAddWithoutValidation("X-Raqeem-License",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(license.ToJson().ToJsonString())));
            req.Headers.TryAddWithoutValidation("X-Raqeem-Device",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(device.ToJson().ToJsonString())));
        }
        HttpResponseMessage res;
        // Transport failures here surface as a DomainException with cover-specific text, not as a
        // LicenseException.
        try { res = _http.Send(req); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new PublishingERP.Domain.DomainException(Texts.Get("Covers.Unreachable"));
        }
        using (res) return CoverUpload.Read(res);
    }

    private SignedLicense Post(string path, JsonObject body)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };

        HttpResponseMessage res;
        // Only transport failures and timeouts become Unreachable. Any response at all, including
        // an error status, is read below as a refusal.
        try { res = _http.Send(req); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new LicenseException(LicenseFailure.Unreachable, ex.Message);
        }

        using (res)
        {
            // The body is read synchronously and blocks the calling thread until the response text
            // arrives.
            var text = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            JsonNode? node;
            // An empty body gives a null node, so a refusal with no body still reaches the mapping
            // below as Server. Unparseable text is reported as Server, using the status code as
            // its message.
            try { node = text.Length == 0 ? null : JsonNode.Parse(text); }
            catch (JsonException) { throw new LicenseException(LicenseFailure.Server, res.StatusCode.ToString()); }

            if (res.IsSuccessStatusCode)
                return SignedLicense.FromJson(node!["license"]!);

            // WHICH refusal, not only the message it came with.
            var code = node?["code"]?.GetValue<string>();
            // An unrecognised or missing code becomes Server, which Display shows as the server's
            // own message wrapped. The message falls back to the status code when the body carries
            // no error, and a missing limit stays null.
            throw new LicenseException(code switch
            {
                "invalid" => LicenseFailure.InvalidCode,
                "locked" => LicenseFailure.TooManyAttempts,
                "devices" => LicenseFailure.DeviceLimit,
                "warehouse" => LicenseFailure.WarehouseLimit,
                // A code the cloud holds for itself — not "that code is wrong".
                "cloud" => LicenseFailure.CloudCode,
                // The key is known, and no session claims it.
                "released" => LicenseFailure.Released,
                _ => LicenseFailure.Server,
            }, node?["error"]?.GetValue<string>() ?? res.StatusCode.ToString(), node?["limit"]?.GetValue<int>());
        }
    }
}
