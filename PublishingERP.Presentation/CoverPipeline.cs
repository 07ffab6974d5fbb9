using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Net.Http;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// What the media service said about an upload: where the image now lives and
/// its fingerprint.
/// </summary>
public sealed record CoverUpload(string Url, string Sha256, int Bytes)
{
    /// <summary>
    /// The media service's reply read as a result. A bad reply is reported in the
    /// user's words.
    /// </summary>
    internal static CoverUpload Read(HttpResponseMessage response)
    {
        // Blocks on the body; this runs on whatever turn the upload runs on.
        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        System.Text.Json.Nodes.JsonNode? node = null;
        // An empty or unparsable body leaves node null, so the status code alone picks the
        // message.
        try { node = body.Length == 0 ? null : System.Text.Json.Nodes.JsonNode.Parse(body); }
        catch (System.Text.Json.JsonException) { }

        if (response.IsSuccessStatusCode)
        {
            string? url = node?["url"]?.GetValue<string>();
            string? hash = node?["sha256"]?.GetValue<string>();
            // A success reply missing url or sha256 falls through to the status mapping and is
            // reported as a storage failure; a missing bytes value becomes 0.
            if (url is not null && hash is not null)
                return new CoverUpload(url, hash, node?["bytes"]?.GetValue<int>() ?? 0);
        }

        // Any status not listed, including a malformed success, maps to Covers.StorageFailed.
        throw new DomainException(Texts.Get(response.StatusCode switch
        {
            HttpStatusCode.ServiceUnavailable => "Covers.NotConfigured",
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "Covers.Denied",
            HttpStatusCode.RequestEntityTooLarge => "Covers.TooLarge",
            HttpStatusCode.UnsupportedMediaType => "Covers.NotImage",
            HttpStatusCode.TooManyRequests => "Covers.Locked",
            _ => "Covers.StorageFailed",
        }));
    }
}

/// <summary>
/// Changing a cover as two things: the image, then what the ERP says about it.
/// </summary>
/// <remarks>
/// The image goes to the media service; the record goes through
/// <see cref="SessionCommands"/> like every other business action.
/// </remarks>
public static class CoverPipeline
{
    /// <summary>
    /// The image file types accepted.
    /// </summary>
    public static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".webp"];

    /// <summary>
    /// The largest original file accepted before it is imaged.
    /// </summary>
    public const int MaxOriginalBytes = 10 * 1024 * 1024;

    /// <summary>
    /// Derives the web image from the original and uploads it under the item's
    /// cover name. A refusal is thrown; the caller shows it.
    /// </summary>
    public static CoverUpload Upload(ShellViewModel shell, StockItem item, byte[] original)
    {
        string name = CoverNames.For(item) ?? throw new DomainException(Texts.Format("Covers.NoName", item.Id));
        // Checked before imaging so an oversized original is never decoded.
        if (original.Length > MaxOriginalBytes) throw new DomainException(Texts.Get("Covers.OriginalTooLarge"));
        // Imaging and uploading are supplied by the shell; either unset is reported as a refusal
        // instead of a null call.
        byte[] web = (shell.CoverImaging ?? throw new DomainException(Texts.Get("Covers.NoImaging")))(original);
        return (shell.CoverUploader ?? throw new DomainException(Texts.Get("Covers.Unreachable")))(name, web);
    }

    /// <summary>
    /// Records what the service said and returns the row as the kernel now has
    /// it. A refusal is for the caller to show; this does not try again.
    /// </summary>
    public static ItemCover Record(ErpSession s, StockItem item, CoverUpload uploaded)
    {
        SessionCommands.Do(s, s.Covers.SetCover, new ItemCover(item.Id, uploaded.Url, uploaded.Sha256, uploaded.Bytes,
            s.CurrentUser?.UserId ?? "", s.Clock.UtcNow));
        // Reads the row back from the kernel after recording; the null-forgiving operator assumes
        // SetCover has stored it.
        return s.Kernel.Covers.Of(item.Id)!;
    }
}

/// <summary>
/// One file the operator dropped, and what will become of it. <see cref="State"/>
/// decides both how the row is shown and whether it is uploaded: a notice is
/// uploaded, a bad row is not and carries the reason.
/// </summary>
public sealed class CoverFileRow : ObservableObject
{
    private CoverRowState _state;
    private string _message;

    public string Path { get; }

    /// <summary>
    /// The file's name, without its folder.
    /// </summary>
    public string File => System.IO.Path.GetFileName(Path);

    /// <summary>
    /// The matched item's title, or empty for a row that matches nothing.
    /// </summary>
    public string Book { get; internal set; } = "";

    public byte[] Bytes { get; }
    public StockItem? Item { get; }
    public string Isbn { get; }

    public CoverRowState State
    {
        get => _state;
        internal set
        {
            // Only a real change re-raises the derived flags.
            if (Set(ref _state, value))
            {
                Raise(nameof(IsGood)); Raise(nameof(IsBad)); Raise(nameof(IsNotice));
            }
        }
    }

    public string Message { get => _message; internal set => Set(ref _message, value); }

    /// <summary>
    /// Large is only a notice, so such rows are still uploaded.
    /// </summary>
    public bool WillUpload => _state is CoverRowState.Ready or CoverRowState.Replace or CoverRowState.Large;
    /// <summary>
    /// Uploaded counts as good but not as WillUpload, so a finished row is not sent again.
    /// </summary>
    public bool IsGood => _state is CoverRowState.Ready or CoverRowState.Replace or CoverRowState.Uploaded;
    public bool IsNotice => _state == CoverRowState.Large;
    public bool IsBad => _state is CoverRowState.Unmatched or CoverRowState.NotIsbn or CoverRowState.Duplicate or CoverRowState.TooLarge or CoverRowState.Failed;

    internal CoverFileRow(string path, byte[] bytes, StockItem? item, string isbn,
        CoverRowState state, string message)
    {
        Path = path;
        Bytes = bytes;
        Item = item;
        Isbn = isbn;
        _state = state;
        _message = message;
    }
}

/// <summary>
/// The drag-and-drop screen: selected files, what each one will do, one button.
/// </summary>
/// <remarks>
/// The queue runs one upload at a time, off the UI turn where
/// <see cref="RunInBackground"/> is supplied.
/// </remarks>
public sealed class CoversViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private readonly ShellViewModel _shell;
    private bool _busy;
    private string _progress = "";

    public ObservableCollection<CoverFileRow> Rows { get; } = new();

    public CoversViewModel(ErpSession session, ShellViewModel shell)
    {
        _s = session;
        _shell = shell;
        Choose = new RelayCommand(() => Attempt(() =>
        {
            IReadOnlyList<string>? picked = PickFiles?.Invoke();
            if (picked is { Count: > 0 }) AddFiles(picked);
        }));
        Upload = new RelayCommand(() => Attempt(StartUpload));
        Clear = new RelayCommand(() =>
        {
            Rows.Clear();
            Progress = "";
            RaiseSummary();
        });
    }

    public RelayCommand Choose { get; }
    public RelayCommand Upload { get; }
    public RelayCommand Clear { get; }

    /// <summary>
    /// The operating system's file panel, supplied by the composition root; the
    /// drop itself arrives through <see cref="AddFiles"/>.
    /// </summary>
    public Func<IReadOnlyList<string>?>? PickFiles { get; set; }

    /// <summary>
    /// How the upload work gets off the UI turn, supplied by the composition
    /// root. The presentation names no thread: it hands this what to run, which
    /// returns the continuation to run back on the UI turn. Unset, the work
    /// completes on the caller's turn.
    /// </summary>
    public Action<Func<Action>>? RunInBackground { get; set; }

    public bool IsBusy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) Raise(nameof(CanUpload)); }
    }

    public string Progress { get => _progress; private set => Set(ref _progress, value); }

    public bool CanUpload => !_busy && Rows.Any(r => r.WillUpload);
    public int ReadyCount => Rows.Count(r => r.WillUpload);

    public string Summary => Rows.Count == 0 ? "" : Texts.Format("Covers.Summary",
        Rows.Count, ReadyCount, Rows.Count(r => r.State == CoverRowState.Large),
        Rows.Count(r => r.IsBad), Rows.Count(r => r.State == CoverRowState.Uploaded));

    public string UploadText => Texts.Format("Covers.UploadButton", ReadyCount);

    private void RaiseSummary()
    {
        Raise(nameof(Summary)); Raise(nameof(ReadyCount)); Raise(nameof(UploadText)); Raise(nameof(CanUpload));
    }

    /// <summary>
    /// Adds dropped files, ignoring repeats of a path already in the list. Each
    /// row is checked against the catalogue now, so what it will do is on
    /// screen before anything is uploaded.
    /// </summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        // Only active items can be matched; the list is taken once per drop.
        List<StockItem> catalogue = _s.Kernel.Inventory.Items.Where(i => i.IsActive).ToList();
        // Files with other extensions are skipped silently, without a row.
        foreach (string path in paths.Where(p => CoverPipeline.Extensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase)))
        {
            // Path repeats are compared ignoring case.
            if (Rows.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase))) continue;

            // Read before any check, so an unreadable file throws out of AddFiles and stops the
            // remaining paths.
            byte[] bytes = System.IO.File.ReadAllBytes(path);
            string? isbn = CoverNames.Isbn13(Path.GetFileNameWithoutExtension(path));
            StockItem? item = CoverNames.Match(catalogue, path);

            // Checks run in order: no match, a second pending row for the same item, over the
            // limit, an existing cover (Replace), over 1 MiB (Large notice), else Ready. A
            // too-large file that also replaces a cover shows only TooLarge.
            CoverFileRow row = item is null
                ? new CoverFileRow(path, bytes, null, isbn is null ? "" : Display.Isolate(isbn),
                    isbn is null ? CoverRowState.NotIsbn : CoverRowState.Unmatched,
                    Texts.Get(isbn is null ? "Covers.State.NotIsbn" : "Covers.State.Unmatched"))
                : Rows.Any(r => r.Item?.Id == item.Id && r.WillUpload)
                    ? new CoverFileRow(path, bytes, item, Display.Isolate(item.Isbn), CoverRowState.Duplicate, Texts.Get("Covers.State.Duplicate"))
                    : bytes.Length > CoverPipeline.MaxOriginalBytes
                        ? new CoverFileRow(path, bytes, item, Display.Isolate(item.Isbn), CoverRowState.TooLarge, Texts.Get("Covers.State.TooLarge"))
                        : _s.Kernel.Covers.Of(item.Id) is not null
                            ? new CoverFileRow(path, bytes, item, Display.Isolate(item.Isbn), CoverRowState.Replace, Texts.Get("Covers.State.Replace"))
                            : bytes.Length > 1024 * 1024
                                ? new CoverFileRow(path, bytes, item, Display.Isolate(item.Isbn),
                                    CoverRowState.Large, Texts.Format("Covers.State.Large",
                                        ((decimal)bytes.Length / (1024 * 1024)).ToString("0.#", CultureInfo.InvariantCulture)))
                                : new CoverFileRow(path, bytes, item, Display.Isolate(item.Isbn), CoverRowState.Ready, Texts.Get("Covers.State.Ready"));

            row.Book = item is null ? "" : Names.Of(item);
            Rows.Add(row);
        }

        Progress = "";
        RaiseSummary();
    }

    private void StartUpload()
    {
        // The queue is fixed now; rows added during the upload are not in this run.
        List<CoverFileRow> queue = Rows.Where(r => r.WillUpload).ToList();
        if (queue.Count == 0) throw new DomainException(Texts.Get("Covers.NothingToUpload"));
        // IsBusy disables Upload until the last row finishes, so two runs cannot overlap.
        IsBusy = true;
        Next(queue, 0, 0);
    }

    /// <summary>
    /// One row at a time, each one's result on its own row as it lands rather
    /// than in a wall of text at the end. <paramref name="done"/> counts the rows
    /// both uploaded and recorded.
    /// </summary>
    private void Next(IReadOnlyList<CoverFileRow> queue, int index, int done)
    {
        // Reached after the last row; done against queue.Count decides between the all-uploaded
        // note and the failure count.
        if (index >= queue.Count)
        {
            IsBusy = false;
            Progress = Texts.Format("Covers.Done", done, queue.Count);
            Info = done == queue.Count ? Texts.Format("Covers.AllUploaded", done) : null;
            if (done < queue.Count) Error = Texts.Format("Covers.SomeFailed", queue.Count - done);
            RaiseSummary();
            return;
        }

        CoverFileRow row = queue[index];
        Progress = Texts.Format("Covers.Progress", index + 1, queue.Count);

        static void InBackground(Action<Func<Action>>? runInBackground, Func<Action> work)
        {
            // Without a runner both the work and its continuation run at once on the caller's
            // turn, so the whole queue completes before StartUpload returns.
            if (runInBackground is not null) runInBackground(work);
            else work()();
        }

        InBackground(RunInBackground, () =>
        {
            CoverUpload? uploaded = null;
            string? failure = null;
            // Only the upload runs in the background; the row and the session are touched only in
            // the returned continuation.
            try { uploaded = CoverPipeline.Upload(_shell, row.Item!, row.Bytes); }
            catch (DomainException e) { failure = ErrorText.Of(e.Message); }
            catch (CloudException e) { failure = e.Display; }
            catch (Exception e) when (e is IOException or NotSupportedException or ArgumentException or InvalidOperationException)
            { failure = Texts.Get("Covers.State.Unreadable"); }

            // Back on the UI turn, where everything around the upload belongs.
            return () =>
            {
                bool saved = false;
                if (uploaded is not null)
                {
                    try { CoverPipeline.Record(_s, row.Item!, uploaded); saved = true; }
                    // A refusal to record is shown on the row.
                    catch (DomainException e) { failure = ErrorText.Of(e.Message); }
                    catch (CloudException e) { failure = e.Display; }
                }
                row.State = saved ? CoverRowState.Uploaded : CoverRowState.Failed;
                // A failed upload with no message falls back to the generic storage failure.
                row.Message = saved ? Texts.Get("Covers.State.Uploaded") : failure ?? Texts.Get("Covers.StorageFailed");
                RaiseSummary();
                // Each row's continuation starts the next, so uploads never overlap and the queue
                // keeps going past a failure.
                Next(queue, index + 1, done + (saved ? 1 : 0));
            };
        });
    }
}
