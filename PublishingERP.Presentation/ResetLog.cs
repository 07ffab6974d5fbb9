using System.Globalization;
using System.Text;

namespace PublishingERP.Presentation;

/// <summary>
/// One reset recorded by Developer Mode: when it happened, for which company, and the backup
/// written before it.
/// </summary>
public sealed record ResetLogEntry(string When, string Company, string Backup);

/// <summary>
/// A plain-text, tab-separated log beside the application, in its own folder. Plain text rather
/// than a table, because the log must survive the database it is reporting on.
/// </summary>
public static class ResetLog
{
    public const string FileName = "reset-log.txt";

    public static void Append(string folder, DateTime utc, string company, string backupFile)
    {
        Directory.CreateDirectory(folder);
        // The time is ISO round-trip in UTC, so Read can parse it back whatever the local culture.
        var line = string.Join('\t', utc.ToString("o", CultureInfo.InvariantCulture), Clean(company), Clean(backupFile));
        // UTF-8 without a byte-order mark, so appended lines add no marker in mid-file and the
        // first field parses.
        File.AppendAllText(Path.Combine(folder, FileName), line + Environment.NewLine, new UTF8Encoding(false));
    }

    /// <summary>Newest first; a line that does not parse is skipped, never allowed to hide the rest.</summary>
    public static IReadOnlyList<ResetLogEntry> Read(string folder)
    {
        var file = Path.Combine(folder, FileName);
        if (!File.Exists(file))
        {
            return [];
        }

        return File.ReadAllLines(file)
            .Select(l => l.Split('\t'))
            .Where(p => p.Length == 3)
            .Select(p => (When: DateTime.TryParse(p[0], CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var w) ? (DateTime?)w : null, p))
            .Where(x => x.When is not null)
            .OrderByDescending(x => x.When)
            .Select(x => new ResetLogEntry(
                x.When!.Value.ToLocalTime().ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture),
                x.p[1],
                Path.GetFileName(x.p[2])))
            .ToList();
    }

    /// <summary>
    /// Tabs and line breaks would break the one-line, three-field format.
    /// </summary>
    private static string Clean(string s) => s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
}
