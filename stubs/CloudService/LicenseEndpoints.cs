// A stand-in for the vendor's licence server: the two calls LicenseClient makes, and both always refuse.

using System.Text.Json.Nodes;

namespace PublishingERP.CloudService;

/// <summary>
/// api/license/activate and api/license/check. The stand-in signs no licence and holds no codes
/// of its own, so every call is refused in the shape LicenseClient reads: {code, error}.
/// </summary>
public static class LicenseEndpoints
{
    public static void Map(WebApplication app)
    {
        var license = app.MapGroup("api/license");
        license.MapPost("activate", (JsonObject _) => Refuse());
        license.MapPost("check", (JsonObject _) => Refuse());
    }

    private static IResult Refuse() => CloudEndpoints.Error(StatusCodes.Status403Forbidden, "This server issues no licences.", "invalid");
}
