namespace PublishingERP.Presentation;

/// <summary>
/// A computer's own settings: where its files go. Never travels: each
/// computer keeps its own, because one person's backup folder is another's
/// network path.
/// </summary>
public sealed record LocalOptions(string BackupFolder, string PrintFolder,
    string ExportFolder, bool OpenAfterPrint, string Language = "ar",
    string? Mode = null, string? CloudCompany = null, string? CloudCompanyName = null,
    string? CloudActivation = null, string? Licensing = null,
    string? ReportFavorites = null,
    // License and activation of the warehouse cloud. The accounting
    // company's own are a separate pair: each cloud has its own license and
    // its own activation, and each is verified against its own device.
    string? WarehouseLicensing = null,
    // Which of the two clouds this computer works on. A company code is
    // unique only within one cloud, so a remembered company belongs to
    // whichever cloud the user chose to work in.
    string? WarehouseMode = null);

/// <summary>
/// Where this computer's own settings are kept.
/// </summary>
public interface ILocalOptions
{
    /// <summary>
    /// Callers derive a changed record with "with" and pass it to Save; the record is immutable, so
    /// it never changes in place.
    /// </summary>
    LocalOptions Current { get; }
    void Save(LocalOptions options);
}

/// <summary>
/// For tests.
/// </summary>
public sealed class MemoryOptions : ILocalOptions
{
    public MemoryOptions(LocalOptions options)
        => Current = options;

    public MemoryOptions(string folder)
        : this(new LocalOptions(folder, folder, folder, false, "ar", "local", null, null, null, null, null, null, "local"))
    {
    }

    /// <summary>
    /// Save replaces the whole record and keeps no copy of the old one, so a test reads exactly
    /// what was saved last.
    /// </summary>
    public LocalOptions Current { get; private set; }

    public void Save(LocalOptions options)
        => Current = options;
}
