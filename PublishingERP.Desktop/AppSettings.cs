using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PublishingERP.Persistence;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop
{
    /// إعدادات الجهاز المحلية (%LocalAppData%\PublishingERP\settings.json): الاتصال وبيانات الدخول المحفوظة والمجلدات و«فتح الملف بعد الطباعة».
    public sealed class AppSettings
    {
        /// عنوان manifest التحديث الافتراضي؛ تُنقل إليه الإعدادات المحفوظة بالعنوان القديم.
        public const string DefaultUpdateUrl = "https://updates.example/latest.json";
        /// Default cloud service address; saved settings with the old address move to it.
        public const string DefaultCloudUrl = "https://cloud.example/";
        /// مجلد أدوات PostgreSQL المرفقة بجانب البرنامج.
        public const string BundledToolsFolder = "pgtools";
        /// مجلد أدوات النسخ الاحتياطي، يُكتشف تلقائياً: أعلى إصدار، والمثبّت يتقدّم على المرفق عند التساوي.
        public string? ServerToolsDir { get; set; }

        public string ConnectionString { get; set; } = "Host=localhost;Port=5432;Username=postgres;Database=postgres";
        public string Database { get; set; } = "publishing_erp";
        public string BackupFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PublishingERP", "Backups");
        /// مجلد ملفات الطباعة؛ الافتراضي تحت مستندات المستخدم.
        public string PrintFolder { get; set; } = DefaultPrintFolder;
        /// مجلد ملفات التصدير؛ الافتراضي تحت مستندات المستخدم.
        public string ExportFolder { get; set; } = DefaultExportFolder;
        /// لغة الواجهة (ar/en)؛ تحفظها نافذة الخيارات مع بقية إعدادات الجهاز.
        public string Language { get; set; } = "ar";
        /// عنوان manifest التحديث (latest.json).
        public string UpdateUrl { get; set; } = DefaultUpdateUrl;
        /// عنوان خدمة السحابة.
        public string CloudUrl { get; set; } = DefaultCloudUrl;
        public bool OpenAfterPrint { get; set; } = true;
        /// وضع التخزين: local (قاعدة هذا الجهاز) أو cloud. يُسأل عند أوّل تشغيل ويُحفظ.
        public string? Mode { get; set; }
        /// true until the storage mode has been chosen on first start.
        public bool ModePending { get; set; }
        /// Whether this computer has connected to a local database.
        public bool LocalConnected { get; set; }
        /// Cloud-mode memory: the activation code and the company it brought in, so relaunching fetches the next snapshot.
        public string? CloudActivation { get; set; }
        public string? CloudCompany { get; set; }
        public string? CloudCompanyName { get; set; }
        /// License data, stored sealed for this device.
        public string? Licensing { get; set; }
        public string? WarehouseLicensing { get; set; }
        public string? WarehouseMode { get; set; }
        /// تفضيلات التقارير المحفوظة.
        public string? ReportFavorites { get; set; }
        /// بيانات دخول محفوظة مشفرة (DPAPI)، مفتاحها نطاق الدخول.
        public Dictionary<string, string>? SavedLogins { get; set; }
        /// مُعرّف هذا التثبيت.
        public string? InstallId { get; set; }

        public static string DefaultPrintFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PublishingERP", "Prints");
        public static string DefaultExportFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PublishingERP", "Exports");

        public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PublishingERP", "settings.json");

        public static AppSettings Load()
        {
            if (File.Exists(FilePath))
            {
                // A file that deserializes to null falls back to the default settings.
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
                // The tools are searched for again on every load; the saved folder is kept only
                // when the search finds nothing.
                loaded.ServerToolsDir = FindServerTools() ?? loaded.ServerToolsDir;
                // While the storage mode is still pending, Mode stays null so that the first-start
                // question is asked again.
                if (!loaded.ModePending)
                {
                    loaded.Mode ??= "local";
                }
                // A saved address still pointing at the old location is moved to the current
                // default.
                loaded.UpdateUrl = HelpSite.Moved(loaded.UpdateUrl, "https://legacy.example/erp-updates/latest.json", DefaultUpdateUrl);
                loaded.CloudUrl = HelpSite.Moved(loaded.CloudUrl, "https://legacy-cloud.example/", DefaultCloudUrl);
                // DailyAccount runs on both load and save, so a pgpass entry added in between is
                // picked up either way.
                loaded.ConnectionString = DailyAccount(loaded.ConnectionString);
                return loaded;
            }
            // On first start the file is written at once, already marked ModePending.
            var settings = new AppSettings { ServerToolsDir = FindServerTools(), ModePending = true };
            settings.Save();
            return settings;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            ConnectionString = DailyAccount(ConnectionString);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// Once pgpass holds a password for the app account, the connection switches to that account without a password;
        /// otherwise the connection string stays as it is.
        static string DailyAccount(string connectionString)
        {
            ServerAddress address = ServerAddress.Parse(connectionString);
            // A connection that already uses the app account is returned unchanged, including any
            // password it holds.
            if (string.Equals(address.User, "briderix_app", StringComparison.OrdinalIgnoreCase))
            {
                return connectionString;
            }
            // The password is set to null so that it is looked up in pgpass rather than kept in
            // the settings file.
            return HasPassword(address.Host, address.Port, "briderix_app")
                ? (address with { User = "briderix_app", Password = null }).ConnectionString()
                : connectionString;
        }

        static bool HasPassword(string host, int port, string user)
        {
            string pgpass = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "postgresql", "pgpass.conf");
            // The database field is "*", so only lines in the form SavePassword writes are found;
            // a line naming a specific database does not count.
            string prefix = $"{Escape(host)}:{port}:*:{Escape(user)}:";
            return File.Exists(pgpass) && File.ReadAllLines(pgpass).Any(l => l.StartsWith(prefix, StringComparison.Ordinal));
        }

        /// ملف %AppData%\postgresql\pgpass.conf (الصيغة الرسمية لـ libpq: مضيف:منفذ:*:مستخدم:كلمة سر، وفيه :  و\ تُهرب بـ \).
        public static void SavePassword(string host, int port, string user, string password)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "postgresql");
            string file = Path.Combine(folder, "pgpass.conf");
            Directory.CreateDirectory(folder);
            string prefix = $"{Escape(host)}:{port}:*:{Escape(user)}:";
            // Any existing line for the same host, port and user is removed before the new one is
            // appended, so each account keeps a single entry.
            var lines = File.Exists(file)
                ? File.ReadAllLines(file).Where(l => !l.StartsWith(prefix, StringComparison.Ordinal)).ToList()
                : new List<string>();
            lines.Add(prefix + Escape(password));
            File.WriteAllLines(file, lines);
        }

        public static void ForgetPassword(string host, int port, string user)
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "postgresql", "pgpass.conf");
            if (!File.Exists(file))
            {
                return;
            }
            string prefix = $"{Escape(host)}:{port}:*:{Escape(user)}:";
            string[] all = File.ReadAllLines(file);
            var kept = all.Where(l => !l.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            // The file is rewritten only when a line was actually removed.
            if (kept.Count != all.Length)
            {
                File.WriteAllLines(file, kept);
            }
        }

        /// <summary>مجموعة أدوات PostgreSQL الأعلى إصداراً بين المثبّتة والمرفقة؛ المثبّتة تتقدّم عند التساوي.</summary>
        public static string? FindServerTools()
        {
            // Rank is 1 for installed tools and 0 for the bundled ones, so an installed copy wins
            // when the versions are equal.
            List<(int Version, int Rank, string Dir)> candidates = [];

            string programFiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PostgreSQL");
            if (Directory.Exists(programFiles))
            {
                foreach (string dir in Directory.GetDirectories(programFiles))
                {
                    string bin = Path.Combine(dir, "bin");
                    // The folder name must be a plain integer such as "16"; a name like "16.2" is
                    // skipped.
                    if (File.Exists(Path.Combine(bin, "pg_dump.exe")) && int.TryParse(Path.GetFileName(dir), out int version))
                    {
                        candidates.Add((version, 1, bin));
                    }
                }
            }

            string bundled = Path.Combine(AppContext.BaseDirectory, BundledToolsFolder);
            if (File.Exists(Path.Combine(bundled, "pg_dump.exe")) && int.TryParse(ReadVersion(Path.Combine(bundled, "version.txt")), out int bundledVersion))
            {
                // A bundle that cannot even state its version cannot be matched to the server, so it never wins.
                candidates.Add((bundledVersion, 0, bundled));
            }

            return candidates.OrderByDescending(c => c.Version).ThenByDescending(c => c.Rank).Select(c => c.Dir).FirstOrDefault();
        }

        static string? ReadVersion(string file)
        {
            // A missing or unreadable version file yields "", which fails the integer parse, so
            // the bundle is left out.
            try { return File.Exists(file) ? File.ReadAllText(file).Trim() : ""; }
            catch (IOException) { return ""; }
        }
        /// يهرّب قيمة لـ pgpass: \ ← \\ و : ← \:
        internal static string Escape(string v) => v.Replace("\\", "\\\\").Replace(":", "\\:");
    }
}
