using System.Data.Common;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace PublishingERP.Persistence;

/// <summary>
/// ترقية المخطط: كل ملف <c>Schema.NNN_name.sql</c> مضمّن يُنفَّذ في معاملة واحدة مع تسجيل رقمه
/// في جدول <c>schema_migrations</c>، فيُنفَّذ كل ملف مرة واحدة فقط، بالترتيب الرقمي.
/// </summary>
public static class SchemaMigrator
{
    public sealed record Migration(int Version, string Name, string Sql);

    /// <summary>
    /// Only names like Schema.007_add_users.sql match: exactly three digits and lowercase words, so
    /// other embedded resources are ignored.
    /// </summary>
    private static readonly Regex FileName = new(@"^Schema\.(?<v>\d{3})_(?<name>[a-z0-9_]+)\.sql$", RegexOptions.Compiled);

    /// <summary>الملفات المضمّنة مرتبة بالرقم، مع رفض أي ثغرة في الترقيم.</summary>
    public static IReadOnlyList<Migration> Available()
    {
        var asm = typeof(SchemaMigrator).Assembly;
        var ms = new List<Migration>();
        foreach (var res in asm.GetManifestResourceNames())
        {
            var m = FileName.Match(res);
            if (!m.Success) continue;
            using var s = asm.GetManifestResourceStream(res)!;
            using var r = new StreamReader(s, Encoding.UTF8);
            ms.Add(new Migration(int.Parse(m.Groups["v"].Value), m.Groups["name"].Value, r.ReadToEnd()));
        }
        ms.Sort((a, b) => a.Version.CompareTo(b.Version));
        // After sorting, version i must equal i + 1, so 1,2,4 fails at index 2 and a duplicate
        // such as 1,1 fails at index 1.
        for (var i = 0; i < ms.Count; i++)
            if (ms[i].Version != i + 1)
                throw new InvalidOperationException($"ملفات الترقية غير متصلة: المتوقع {i + 1} والموجود {ms[i].Version}.");
        return ms;
    }

    /// <summary>يطبّق ما لم يُطبَّق بالترتيب، بمعاملة لكل ملف، ويعيد أرقام ما طُبّق الآن.</summary>
    public static IReadOnlyList<int> Migrate(DbConnection connection)
    {
        // Runs outside any transaction so the bookkeeping table exists before versions are read on
        // a fresh database.
        Db.Execute(connection, null, @"create table if not exists schema_migrations (
    version    int         primary key,
    name       text        not null,
    applied_at timestamptz not null default now()
)");
        var applied = Db.Query(connection, "select version from schema_migrations",
            r => r.GetInt32(0)).ToHashSet();
        var available = Available();
        // With no scripts embedded, max is 0 and any applied version makes the database too new.
        var max = available.Count == 0 ? 0 : available[^1].Version;
        // مخطط من برنامج أحدث سبق تطبيقه: رفض قاطع لا ترقية عمياء.
        if (applied.Count > 0 && applied.Max() > max)
            throw new SchemaTooNewException(applied.Max(), max);
        var done = new List<int>();
        foreach (var m in available)
        {
            if (applied.Contains(m.Version)) continue;
            // The script and its version row commit together, so a failing script leaves neither
            // and is retried on the next run.
            using var tx = connection.BeginTransaction();
            Db.Execute(connection, tx, m.Sql);
            Db.Execute(connection, tx, "insert into schema_migrations (version, name) values (@v, @n)",
                ("v", m.Version), ("n", m.Name));
            tx.Commit();
            // Later scripts still run after earlier ones in this loop; a throw stops the loop but
            // keeps already committed versions.
            done.Add(m.Version);
        }
        return done;
    }
}

/// <summary>قاعدة أحدث من البرنامج.</summary>
public sealed class SchemaTooNewException : InvalidOperationException
{
    public SchemaTooNewException(int database, int program)
        : base($"مخطط قاعدة البيانات {database} أحدث مما يعرفه هذا البرنامج ({program}).")
    {
        Database = database;
        Program = program;
    }

    public int Database { get; }
    public int Program { get; }
}
