/*
 * Offline implementations for render mode. RenderUpdateSource returns a fixed manifest and
 * downloads nothing. RenderCloudHandler answers cloud API paths from in-memory data, so an
 * HttpClient built on it makes no network calls. The handler routes each request by path and
 * parses any JSON body. It strips passwordHash from the user it returns, and it normalizes
 * activation codes before comparing them. Its Offline and ChangesPolled flags are volatile because
 * code on other threads sets or reads them while requests run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PublishingERP.Application;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop
{
    /// مصدر تحديث لوضع العرض: يقدّم manifest ثابتاً لإصدار أحدث ولا ينزّل شيئاً.
    internal sealed class RenderUpdateSource : IUpdateSource
    {
        /// <summary>
        /// Uses the default update URL, so the manifest address matches a freshly created settings
        /// value.
        /// </summary>
        public Uri ManifestUri { get; } = new Uri(AppSettings.DefaultUpdateUrl);
        /// <summary>
        /// Returned as an already completed task; the cancellation token is never consulted.
        /// </summary>
        public Task<string> ReadManifestAsync(CancellationToken ct) => Task.FromResult("""
            { "version": "1.1.140", "file": "PublishingERP-Setup-1.1.140.exe",
              "sha256": "3f0c6e1d2b4a59687f0e1d2c3b4a5968778695a4b3c2d1e0f1e2d3c4b5a69788", "size": 61234567,
              "published": "2026-09-27",
              "notes": ["التحديث من داخل البرنامج: يبحث وينزّل ويتحقّق من البصمة ثم يثبّت.",
                        "أرصدة المخزون الافتتاحية من Excel بنموذج يُحفظ من البرنامج.",
                        "آخر مرتجع يحمل فرق التقريب، فتعود الفاتورة المرتجعة كلها إلى الصفر."] }
            """);
        /// <summary>
        /// Writes nothing to target and reports no progress.
        /// </summary>
        public Task DownloadAsync(Uri file, Stream target, IProgress<long>? progress, CancellationToken ct) => Task.CompletedTask;
    }

    /// خدمة السحابة بلا اتصال: يخدم اللقطة المحلية ويردّ التفعيل والدخول الصحيحين (معرفة التفعيل: <c>RQ7F3K9M2P</c>).
    internal sealed class RenderCloudHandler : HttpMessageHandler
    {
        private readonly string _snapshot;
        private readonly UserAccount _user;
        private readonly string _password;
        private readonly string _company;

        public RenderCloudHandler(string snapshot, UserAccount user, string password, string company)
        {
            _snapshot = snapshot;
            _user = user;
            _password = password;
            _company = company;
        }

        const string Activation = "RQ7F3K9M2P";
        /// <summary>
        /// When set from outside, every request fails with HttpRequestException, the same way a
        /// network outage would.
        /// </summary>
        public volatile bool Offline;
        /// <summary>
        /// Set by the first /api/changes request, so observers can tell that change polling has
        /// begun.
        /// </summary>
        public volatile bool ChangesPolled;

        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken token)
        {
            if (Offline)
            {
                throw new HttpRequestException("No route to host (render).");
            }

            string path = request.RequestUri!.AbsolutePath;
            // The body is read synchronously because Send is synchronous. Requests with no content
            // get a null body, so the lookups below yield null.
            JsonNode? body = request.Content is not null
                ? JsonNode.Parse(request.Content.ReadAsStringAsync(token).GetAwaiter().GetResult())
                : null;
            // Serialized with the application's CommandCodec options, then passwordHash is
            // removed, so no response from this handler carries it.
            JsonObject publicUser = JsonSerializer.SerializeToNode(_user, CommandCodec.Json)!.AsObject();
            publicUser.Remove("passwordHash");

            switch (path)
            {
                case "/api/version":
                    return Json(new { protocol = CommandCodec.Protocol, server = "render" });
                case "/api/activate":
                    // Keeps only ASCII letters and digits and upper-cases them before comparing to
                    // Activation; for example "ab-12 cd" becomes "AB12CD". A match returns company
                    // "DEMO" with _company as its name; anything else gets a 401.
                    return new string((body?["activation"]?.GetValue<string>() ?? "")
                               .Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray()) == Activation
                        ? Json(new { company = "DEMO", name = _company })
                        : Json(new { error = "Invalid activation code." }, System.Net.HttpStatusCode.Unauthorized);
                case "/api/login":
                    // Login needs both the exact password and a matching normalized activation
                    // code. The user identifier in the body is not checked.
                    return body?["password"]?.GetValue<string>() == _password &&
                           new string((body?["activation"]?.GetValue<string>() ?? "")
                               .Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray()) == Activation
                        ? Json(new JsonObject { ["token"] = "render-token", ["user"] = publicUser })
                        : Json(new { error = "المعرّف أو كلمة المرور غير صحيحة." }, System.Net.HttpStatusCode.Unauthorized);
                case "/api/snapshot":
                    // Always serves the same snapshot at version 1.
                    return Json(new { snapshot = _snapshot, version = 1L });
                case "/api/changes":
                    ChangesPolled = true;
                    // Long poll that waits up to 30 seconds or until cancelled, then returns no
                    // changes at version 1. Wait can surface a cancel as AggregateException, so
                    // both types are swallowed and the empty answer is still returned.
                    try { Task.Delay(TimeSpan.FromSeconds(30), token).Wait(token); } catch (Exception ex) when (ex is OperationCanceledException or AggregateException) { /* keep cancellation graceful */ }
                    return Json(new { version = 1L, changes = Array.Empty<object>() });
                case "/api/users":
                    var users = new JsonObject();
                    users["users"] = new JsonArray { publicUser };
                    return Json(users);
                case "/api/logout":
                    return Json(new { ok = true });
                default:
                    // Any other path gets a 404 with an error message.
                    return Json(new { error = "Not available in render mode." }, System.Net.HttpStatusCode.NotFound);
            }
        }

        /// <summary>
        /// Task.Run keeps the blocking Send, including the 30-second wait, off the caller's thread.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => Task.Run(() => Send(request, token), token);

        /// <summary>
        /// JsonNode values are written with ToJsonString; other objects go through the
        /// CommandCodec.Json options, so their property naming follows those options.
        /// </summary>
        internal static HttpResponseMessage Json(object value, System.Net.HttpStatusCode status = System.Net.HttpStatusCode.OK) =>
            new(status)
            {
                Content = new StringContent(value is JsonNode node ? node.ToJsonString() : JsonSerializer.Serialize(value, CommandCodec.Json),
                                            System.Text.Encoding.UTF8, "application/json")
            };
    }
}
