using System.Globalization;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>The numbering-patterns editor (الترقيم المتسلسل). The patterns are how documents are
/// numbered from now on — past numbers never change.</summary>
public sealed class NumberingPatternsViewModel : PageViewModel
{
    /// <summary>
    /// Held as the session, not copied: each pattern, sample and save goes through the live
    /// numbering service and today's date.
    /// </summary>
    private readonly ErpSession _s;
    private IReadOnlyList<NumberingRowView> _rows = Array.Empty<NumberingRowView>();
    private NumberingRowView? _selected;
    private string _template = "";
    private string _sample = "";

    public NumberingPatternsViewModel(ErpSession session)
    {
        _s = session;
        Save = new RelayCommand(() => Attempt(Post));
        // Only fills the editor with the default template; nothing is stored until Save runs.
        RestoreDefault = new RelayCommand(() => { Error = null; Info = null; TemplateText = NumberPattern.Default.Template; });
        Load();
        // Setting Selected after Load fills TemplateText from the stored pattern, which in turn
        // draws the first preview; with no rows nothing is selected and the sample stays empty.
        Selected = Rows.FirstOrDefault();
    }

    public RelayCommand Save { get; }
    public RelayCommand RestoreDefault { get; }

    /// <summary>How a pattern is written, and what each piece means.</summary>
    public string Hint => Texts.Get("Pat.Hint");

    /// <summary>The list of available codes, with their meaning.</summary>
    public string Tokens => Texts.Get("Pat.Tokens");

    public IReadOnlyList<NumberingRowView> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public string SampleText { get => _sample; private set => Set(ref _sample, value); }

    public NumberingRowView? Selected
    {
        get => _selected;
        set
        {
            if (Set(ref _selected, value) && value is not null)
            {
                Error = null;
                Info = null;
                TemplateText = _s.Numbering.PatternFor(value.Code).Template;
                // Another type may share the same template, which leaves TemplateText unchanged: the
                // sample is still drawn again for the type now chosen.
                Preview();
            }
        }
    }

    public string TemplateText
    {
        get => _template;
        // A null from the binding becomes "", so the pattern and preview never see null.
        set { if (Set(ref _template, value ?? "")) Preview(); }
    }

    /// <summary>A living example: the number the pattern WOULD produce for the next voucher — never
    /// touching the real counter.</summary>
    private void Preview()
    {
        // Before any row is chosen there is no document type to sample against.
        if (_selected is null) { SampleText = ""; return; }
        try
        {
            var type = _s.Kernel.Documents.Type(_selected.Code);
            SampleText = Display.Isolate(_s.Numbering.Sample(type, new NumberPattern(TemplateText), _s.Today));
        }
        catch (DomainException e)
        {
            // An unfinished template is shown as an error in place of the sample instead of
            // throwing while the user types.
            SampleText = ErrorText.Of(e.Message);
        }
    }

    private void Load()
    {
        Rows = _s.Numbering.Rows(_s.Today).Select(r => new NumberingRowView(
            r.Type.Code,
            DataText.Of(r.Type.Name),
            Display.Isolate(r.Pattern.Template),
            Display.Isolate(r.Sample),
            r.Issued == 0 ? "" : r.Issued.ToString("#,##0", CultureInfo.InvariantCulture),
            Texts.Get(r.Pattern.HasYear ? "Pat.Scope.Yearly" : "Pat.Scope.Continuous")
                + (r.Pattern.HasBranch ? " · " + Texts.Get("Pat.Scope.Branch") : "")))
            .ToList();
    }

    /// <summary>Validates by the domain — a bad pattern is refused, the old one untouched — saves,
    /// reloads.</summary>
    private void Post()
    {
        var row = _selected ?? throw new DomainException(Texts.Get("Pat.ChooseRow"));
        var pattern = new NumberPattern(TemplateText);
        // The domain checks the pattern before storing; if it throws, the reload below never runs
        // and the stored pattern stays as it was.
        SessionCommands.Do(_s, _s.Numbering.SetPattern, row.Code, pattern.Template);

        // Reloading replaces every row object, so the row is found again by its code rather than
        // by reference.
        var code = row.Code;
        Load();
        // Writes the field directly so the setter does not reset Info or overwrite the text just
        // saved.
        _selected = Rows.FirstOrDefault(r => r.Code == code);
        Raise(nameof(Selected));
        Info = Texts.Format("Pat.Saved", row.Name,
            Display.Isolate(_s.Numbering.Sample(_s.Kernel.Documents.Type(code), pattern, _s.Today)));
    }
}
