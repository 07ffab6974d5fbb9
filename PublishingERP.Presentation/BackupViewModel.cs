using System.Globalization;
using System.IO;
using PublishingERP.Persistence;

namespace PublishingERP.Presentation;

/// <summary>
/// Back up and restore.
///
/// The company creates the backup file wherever it wants, keeps it, and
/// takes it with them.
/// </summary>
public sealed class BackupViewModel : PageViewModel
{
    private readonly ShellViewModel _shell;

    public string Folder { get; set; }
    public string RestoreFile { get; set; } = "";

    /// <summary>Only entered when running with the application account —
    /// with a personal account it is not needed and not kept anywhere.</summary>
    public string ServerUser { get; set; } = "postgres";
    public string ServerPassword { get; set; } = "";

    public BackupViewModel(ShellViewModel shell)
    {
        _shell = shell;
        Folder = shell.Options.Current.BackupFolder;

        Create  = new RelayCommand(DoCreate);
        Restore = new RelayCommand(DoRestore);
    }

    public string? LastFile { get; private set; }
    public string? RestoredDatabase { get; private set; }

    public bool NeedsServerAdmin => _shell.Admin.IsAppRole;

    public RelayCommand Create { get; }
    public RelayCommand Restore { get; }

    private string Stamp() =>
        _shell.Clock.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

    /// <summary>Briderix Cloud: the data lives on the server, so "backup" means
    /// downloading a fresh copy. Restore is an administrative operation.</summary>
    public bool IsCloud => _shell.IsCloud;
    public bool IsLocal => !_shell.IsCloud;

    private void DoCreate()
    {
        Attempt(() =>
        {
            Directory.CreateDirectory(Folder);

            // A cloud company backs up by downloading the server's own dump.
            if (_shell.Cloud is { } cloud)
            {
                // The cloud file is named without a database prefix, and the restore box is not
                // filled in, because a cloud company cannot restore from this screen.
                var path = Path.Combine(Folder, $"briderix_{Stamp()}.backup");
                cloud.DownloadBackup(path);
                LastFile = path;
                Info = Texts.Format("Backup.Downloaded", path);
                return;
            }
            // The UTC stamp, e.g. 20240102_153000, keeps file names sortable and stops a second
            // backup from overwriting the first.
            var file = Path.Combine(Folder, $"{_shell.Database}_{Stamp()}.backup");
            _shell.Admin.Backup(_shell.Database, file);

            LastFile = file;

            // After a successful backup, the restore box is never
            // left empty, so "Backup → Restore" needs no retyping.
            RestoreFile = file;
            // RestoreFile has a plain setter that raises no change notice, so the view is told
            // explicitly.
            Raise(nameof(RestoreFile));

            Info = Texts.Format("Backup.Done", file);
        });
    }

    private void DoRestore()
    {
        Attempt(() =>
        {
            // Cloud restore is refused before anything else, so no target name is built and no
            // admin connection is opened.
            if (_shell.IsCloud)
                throw new PublishingERP.Domain.DomainException(Texts.Get("Backup.CloudRestore"));

            // Restoring into a *new* database, never over the one in use: the
            // user verifies the copy and then switches to it themselves.
            var target = $"{_shell.Database}_restored_{Stamp()}";

            // Restore creates a database and must add itself to the migration
            // history — with the application's own account that fails (it
            // belongs to the administrator). So it then gets administrative
            // rights of its own, once, and uses them only *now*.
            var admin = NeedsServerAdmin
                ? _shell.ServerAdmin(ServerUser, ServerPassword)
                : _shell.Admin;

            // The password is cleared even though the restore below may still fail, so a retry
            // means entering it again.
            ServerPassword = "";   // not held any longer than needed

            // Opening the restored database right away checks that it holds a company; a null
            // result is treated as a failed restore.
            var opened = ErpSession.Open(admin.Restore(RestoreFile, target), _shell.Clock)
                ?? throw new PublishingERP.Domain.DomainException("المستعادة بلا شركة.");

            RestoredDatabase = target;
            Info = Texts.Format("Backup.Restored", target,
                                opened.Kernel.Ledger.Entries.Count,
                                opened.Kernel.Documents.All.Count);
        });
    }
}
