using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace PublishingERP.Presentation;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value raises no event, so bound views do not redraw and callers can tell that
        // nothing changed.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        Raise(name);
        return true;
    }
}

public sealed class RelayCommand(Action run, Func<bool>? can = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// With no predicate the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => can?.Invoke() ?? true;
    public void Execute(object? parameter) => run();
    /// <summary>
    /// Must be called by hand whenever the predicate's answer may have changed; nothing raises this
    /// event on its own.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// One thing the user may create from a page: a parameterized link, so
/// "new entry" arrives with its type already chosen instead of asking the
/// user to walk through a chooser and pick it again.
/// </summary>
public sealed record AddAction(string Title, RelayCommand Command);

/// <summary>A page opened in a window of its own.</summary>
public sealed class DialogViewModel : ObservableObject
{
    private readonly Action _close;

    public DialogViewModel(string title, PageViewModel content, Action close,
        string saveKey = "Dialog.SaveAndClose")
    {
        Title = title;
        SaveText = Texts.Get(saveKey);
        Content = content;
        _close = close;
        Close = new(() => _close());
        SaveAndClose = new(() =>
        {
            // Pages that are not posting forms have no Save; the button then does nothing and the
            // dialog stays open.
            if (content is not IPostingForm form)
                return;
            form.Save.Execute(null);
            // Save reports a failure through Error rather than throwing, so the page's error state
            // decides whether the dialog closes.
            if (!content.HasError)
                _close();
        });
    }

    public string Title { get; }
    public string SaveText { get; }
    public PageViewModel Content { get; }

    /// <summary>
    /// The saving dialogs only: a chart account or a stock item is saved, not
    /// posted, so it closes when saved rather than waiting on a second act.
    /// </summary>
    public bool CanSave => Content is IPostingForm and not EntryEditViewModel;

    /// <summary>
    /// Every page but the entry editor gets the dialog's own buttons.
    /// </summary>
    public bool HasFooter => Content is not EntryEditViewModel;

    public RelayCommand SaveAndClose { get; }
    public RelayCommand Close { get; }
}

public abstract class PageViewModel : ObservableObject
{
    private string? _error;
    private string? _info;

    /// <summary>What this page may create, for the page's own button bar.</summary>
    public IReadOnlyList<AddAction> AddActions { get; internal set; } = [];

    public bool HasAddActions => AddActions.Count > 0;

    public string? Error
    {
        get => _error;
        // HasError is computed, so it needs its own notification whenever Error actually changes.
        protected set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }

    public string? Info
    {
        get => _info;
        protected set { if (Set(ref _info, value)) Raise(nameof(HasInfo)); }
    }

    public bool HasError => !string.IsNullOrEmpty(Error);
    public bool HasInfo => !string.IsNullOrEmpty(Info);

    /// <summary>Where the last document went, for the window to report.</summary>
    public string? LastPrinted { get; private set; }

    protected void PrintDocument(ErpSession session,
        Func<PrintDocument> build, bool open = false)
        => Attempt(() =>
        {
            if (session.Print is null)
                throw new Domain.DomainException(Texts.Get("Print.Unavailable"));

            // The print language can differ from the interface language; Texts.Use switches it
            // only for building the document.
            var lang = PrintLanguage.Current;
            PrintDocument document;
            try
            {
                using (Texts.Use(lang))
                    document = PrintBuilder.Apply(session, build());
            }
            catch (Domain.DomainException) when (lang != Texts.Language)
            {
                // A report this page can NEVER produce must say so once, in the
                // interface language, instead of once per chosen print language.
                build(); // throws, in Texts.Language
                throw;
            }
            // Printer and file failures arrive as any exception; they are wrapped so Attempt shows
            // them as a message. OutOfMemoryException is left to escape.
            try { LastPrinted = session.Print.Print(document, open); }
            catch (Exception e) when (e is not Domain.DomainException
                                      and not OutOfMemoryException)
            {
                throw new Domain.DomainException(
                    Texts.Format("Print.Failed", e.Message));
            }
            Info = Texts.Format("Print.Done", LastPrinted);
        });

    /// <summary>
    /// Runs an action, presenting any rejection as an error message rather
    /// than letting it escape the click.
    /// </summary>
    protected void Attempt(Action action)
    {
        // Clearing first means a success leaves no message from the previous click behind.
        Error = null;
        Info = null;
        try
        {
            action();
        }
        catch (Domain.DomainException ex)
        {
            // Only these four exception types become messages; any other still escapes the click.
            Error = ErrorText.Of(ex.Message);
        }
        catch (CloudException ex)
        {
            Error = ex.Display;
        }
        catch (InvalidOperationException ex)
        {
            // opening the database is where a corrupt file shows first: name
            // it as what happened, with the restore that is the way out.
            Error = Texts.Format("Backup.Failed", ErrorText.Of(ex.Message));
        }
        // A database that was updated or restored while the program was open:
        // a search or a save against the old schema fails at the SQL layer.
        // Catching it here keeps that a message instead of a failed click.
        catch (System.Data.Common.DbException ex)
        {
            Error = Texts.Format("Backup.Failed", ErrorText.Of(ex.Message));
        }
    }
}
