using System.Collections.Generic;
using System.Linq;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// Common shape of the master-data pages: search, list, select, fill a form, add anew.
/// </summary>
public abstract class CardViewModel<TRow> : PageViewModel, IPostingForm
    where TRow : class
{
    private string _search = "";
    private IReadOnlyList<TRow> _rows = [];
    private TRow _selected;
    private bool _isNew = true;
    private string _english = "";

    protected CardViewModel(ErpSession session)
    {
        Session = session;
        New = new RelayCommand(() =>
        {
            // Selected is nulled before Clear so a later reselection of the same row still loads
            // it through the setter.
            Error = Info = null;
            Selected = null;
            Clear();
            IsNew = true;
        });
        Save = new RelayCommand(() => Attempt(() =>
        {
            // Persist runs inside a transaction labelled by OperationName and returns the code of
            // the record it wrote.
            string code = Session.Transaction.Run(OperationName, Persist);
            // Saving reselects the written row by code, so the form leaves new mode and shows the
            // stored record.
            Reload(select: code);
            Info = Texts.Format("Card.Saved", code);
        }));
    }

    protected ErpSession Session { get; }

    /// <summary>The action name the ambient scope labels this page's writes with.</summary>
    protected abstract string OperationName { get; }

    /// <summary>The engine's own code series, shown where the user has no code to type.</summary>
    protected abstract string NextCode();
    protected abstract string CurrentCode { get; }

    public string EnglishName
    {
        get => _english;
        set => Set(ref _english, value ?? "");
    }

    public bool ShowEnglishName => Session.Kernel.Profile.BilingualNames;

    public abstract string FormTitle { get; }

    public RelayCommand New { get; }
    public RelayCommand Save { get; }

    public string SearchText
    {
        get => _search;
        set { if (Set(ref _search, value ?? "")) Rows = Filter(AllRows(), CommandCatalog.Normalize(_search)); }
    }

    public IReadOnlyList<TRow> Rows { get => _rows; private set => Set(ref _rows, value); }

    /// <summary>Null while a new record is being entered.</summary>
    public TRow Selected
    {
        get => _selected;
        set
        {
            // Setting null, or the row already selected, neither loads the form nor ends new mode.
            if (!Set(ref _selected, value) || value is null) return;
            Error = Info = null;
            Load(value);
            IsNew = false;
        }
    }

    public bool IsNew
    {
        get => _isNew;
        protected set
        {
            // Form title and code text both depend on IsNew, so they are raised only when it
            // actually changes.
            if (!Set(ref _isNew, value)) return;
            Raise(nameof(FormTitle));
            Raise(nameof(CodeText));
            OnIsNewChanged();
        }
    }

    /// <summary>Read-only: the engine assigns the code, the user never types it.</summary>
    public string CodeText
    {
        get
        {
            if (!IsNew) return CurrentCode;
            // When the code series cannot produce a code, its error message appears in the code
            // box instead of an exception.
            try { return Texts.Format("Card.Code.Auto", Display.Isolate(NextCode())); }
            catch (DomainException e) { return ErrorText.Of(e.Message); }
        }
    }

    /// <summary>A page calls this when the value NextCode reads changes without IsNew changing with it.</summary>
    protected void CodeInputsChanged() => Raise(nameof(CodeText));

    /// <summary>Hook for pages that rebuild dependent state when the form switches.</summary>
    protected virtual void OnIsNewChanged()
    {
    }

    private IReadOnlyList<TRow> Filter(IEnumerable<TRow> rows, string q)
        => q.Length == 0 ? [.. rows] : [.. rows.Where(r => Matches(r, q))];

    protected void Reload(string select = null)
    {
        // Reapplies the current search so a reload never shows rows the filter would hide.
        Rows = Filter(AllRows(), CommandCatalog.Normalize(_search));
        Raise(nameof(CodeText));
        if (select is null) return;
        var found = RowFor(select);
        // _selected is cleared first so the setter sees a change and reloads the form even if the
        // same row was already selected.
        if (found is not null) { _selected = null; Selected = found; }
    }

    /// <summary>
    /// A null field never matches; q must already be normalized the same way as the text.
    /// </summary>
    protected static bool Has(string text, string q)
        => text is not null && CommandCatalog.Normalize(text).Contains(q);

    protected abstract IEnumerable<TRow> AllRows();
    protected abstract bool Matches(TRow row, string normalizedQuery);
    protected abstract void Load(TRow row);
    protected abstract void Clear();
    protected abstract string Persist();
    protected abstract TRow RowFor(string key);
}
