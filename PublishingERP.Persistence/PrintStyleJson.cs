using System.Text.Json;
using PublishingERP.Domain;

namespace PublishingERP.Persistence;

/// <summary>
/// The print block's style as it sits in <c>company_profile.print_style</c>: one JSON object, or
/// null where the company keeps the default style. A key missing from a stored object takes the
/// record's default, so a style saved by an older build still reads.
/// </summary>
internal static class PrintStyleJson
{
    public static string? Write(PrintStyle? style) =>
        style is null ? null : JsonSerializer.Serialize(style);

    public static PrintStyle? Read(string? json) =>
        string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<PrintStyle>(json);
}
