using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>The print designer (pure). Settings reach the preview on change; Save persists them to the company profile.</summary>
public sealed class PrintSetupViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private string? _logo;                     // base64 raster, null = no logo
    private PrintSampleKind _kind;
    private string _language;                  // the sample's language — preview only
    private byte[]? _preview;                  // the current page, rendered off the UI thread
    private int _version;                      // renders in flight never repaint over a newer one
    private bool _loading;                     // setters fire while a profile loads — skip those renders
    private string? _colorText;
    private PrintStyle _style = PrintStyle.Default;
    private string _footer = "";
    private bool _signatures = true;
    private string _tab = "identity";

    public IReadOnlyList<Choice<string>> Tabs { get; } = new[]
    {
        new Choice<string>("identity", Texts.Get("PrintSetup.Tab.Identity")),
        new Choice<string>("header", Texts.Get("PrintSetup.Tab.Header")),
        new Choice<string>("table", Texts.Get("PrintSetup.Tab.Table")),
        new Choice<string>("footer", Texts.Get("PrintSetup.Tab.Footer")),
    };

    /// <summary>Template choices — each carries a small preview of itself, rendered off the UI.</summary>
    public IReadOnlyList<TemplateChoice> Templates { get; } = new[] { "classic", "modern", "minimal" }
        .Select(t => new TemplateChoice(t, Texts.Get("PrintSetup.Template." + t))).ToList();

    public IReadOnlyList<Choice<string>> LogoPositions { get; } = Choices("PrintSetup.Logo.", "right", "center", "left", "none");
    public IReadOnlyList<Choice<string>> Sizes { get; } = Choices("PrintSetup.Size.", "small", "medium", "large");

    /// <summary>The preset swatches; any other color comes from the custom field beside them.</summary>
    public IReadOnlyList<string> Colors { get; } = ["#1876F2", "#0E6B5C", "#7A1F2B", "#141C2E", "#B4530A", "#5B3A8C", "#0F766E", "#374151"];
    public IReadOnlyList<Choice<string>> Fonts { get; } = PrintStyle.Fonts.Select(f => new Choice<string>(f, Texts.Get("PrintSetup.Font." + f))).ToList();
    public IReadOnlyList<Choice<string>> FontSizes { get; } = Choices("PrintSetup.FontSize.", "small", "normal", "large");
    public IReadOnlyList<Choice<bool>> NameChoices { get; } = new[]
    {
        new Choice<bool>(false, Texts.Get("PrintSetup.Name.One")),
        new Choice<bool>(true, Texts.Get("PrintSetup.Name.Both")),
    };

    public IReadOnlyList<Choice<string>> TableLineChoices { get; } = Choices("PrintSetup.Lines.", "horizontal", "grid", "none");

    /// <summary>What the print dialog offers — only the sizes a page actually comes out in.</summary>
    public IReadOnlyList<Choice<string>> DocumentPapers { get; } = new[]
    {
        new Choice<string>("A4", "A4"), new Choice<string>("A5", "A5"),
    };
    public IReadOnlyList<Choice<string>> VoucherPapers { get; } = new[]
    {
        new Choice<string>("A4", "A4"), new Choice<string>("A5", Texts.Get("PrintSetup.Paper.A5Half")),
    };
    public IReadOnlyList<Choice<string>> MarginChoices { get; } = Choices("PrintSetup.Margins.", "narrow", "normal", "wide");

    /// <summary>The sample kinds the preview can show.</summary>
    public IReadOnlyList<Choice<PrintSampleKind>> PreviewKinds { get; } = new[]
    {
        new Choice<PrintSampleKind>(PrintSampleKind.Invoice, Texts.Get("PrintSetup.Kind.Invoice")),
        new Choice<PrintSampleKind>(PrintSampleKind.Receipt, Texts.Get("PrintSetup.Kind.Receipt")),
        new Choice<PrintSampleKind>(PrintSampleKind.Quotation, Texts.Get("PrintSetup.Kind.Quotation")),
        new Choice<PrintSampleKind>(PrintSampleKind.Statement, Texts.Get("PrintSetup.Kind.Statement")),
    };

    public IReadOnlyList<Choice<string>> PreviewLanguages { get; } = LanguageChoices.All;

    public PrintSetupViewModel(ErpSession session)
    {
        _s = session;
        _language = Texts.Language;
        Save = new RelayCommand(() => Attempt(Persist));
        // Undo discards unsaved edits by reloading the stored profile. The logo and footer revert
        // as well.
        Undo = new RelayCommand(() => { Error = null; Info = null; Load(); });
        // Reset restores only the style. The logo, footer text and the signatures switch keep
        // their current values.
        Reset = new RelayCommand(() => { Error = null; Info = null; Change(PrintStyle.Default); });
        PrintSample = new RelayCommand(() => this.PrintDocument(_s, () => PrintBuilder.Preview(_s, Draft(), _kind), true));
        ChooseLogo = new RelayCommand(() => Attempt(PickLogoFile));
        RemoveLogo = new RelayCommand(() => { _logo = null; LogoChanged(); });
        Load();
    }

    public RelayCommand Save { get; }
    public RelayCommand Undo { get; }
    public RelayCommand Reset { get; }
    public RelayCommand PrintSample { get; }
    public RelayCommand ChooseLogo { get; }
    public RelayCommand RemoveLogo { get; }
    public string Hint => Texts.Get("PrintSetup.Hint");

    /// <summary>The file picker — the host wires it; null where there is no dialog.</summary>
    public Func<string?>? PickFile { get; set; }

    /// <summary>The background runner — the host wires it; null runs a call inline, which is what tests get.</summary>
    public Action<Func<Action>>? RunInBackground { get; set; }

    // — Tabs —
    public string Tab
    {
        get => _tab;
        set
        {
            // A null tab falls back to "identity", so exactly one Is…Tab flag stays true for the
            // known values.
            if (Set(ref _tab, value ?? "identity"))
            {
                Raise(nameof(IsIdentityTab)); Raise(nameof(IsHeaderTab));
                Raise(nameof(IsTableTab)); Raise(nameof(IsFooterTab));
            }
        }
    }
    public bool IsIdentityTab => _tab == "identity";
    public bool IsHeaderTab => _tab == "header";
    public bool IsTableTab => _tab == "table";
    public bool IsFooterTab => _tab == "footer";

    public string Template
    {
        get => _style.Template;
        set { if (value is not null) Change(_style with { Template = value }); }
    }

    // — Logo —
    public bool HasLogo => _logo is not null;

    /// <summary>The raster, decoded from the stored base64.</summary>
    public byte[]? LogoImage => _logo is null ? null : Convert.FromBase64String(_logo);
    public string LogoPosition
    {
        get => _style.LogoPosition;
        set { if (value is not null) Change(_style with { LogoPosition = value }); }
    }
    public string LogoSize
    {
        get => _style.LogoSize;
        set { if (value is not null) Change(_style with { LogoSize = value }); }
    }

    /// <summary>The swatch now in use — null when the color is not one of the swatches, so no swatch reads as chosen.</summary>
    public string? PresetColor
    {
        // Matching is exact, so "#1876f2" would select no swatch. ColorText always upper-cases
        // what it writes, so colors set through that box match.
        get => Colors.Contains(_style.Color) ? _style.Color : null;
        set { if (value is not null) Change(_style with { Color = value }); }
    }

    /// <summary>The theme field, bound as text. Writes only once it is the full <c>#RRGGBB</c> — the half-typed value sits in the private slot until the next valid one lands.</summary>
    public string ColorText
    {
        get => _colorText ?? _style.Color;
        set
        {
            var raw = (value ?? "").Trim().ToUpperInvariant();
            if (raw.Length > 0 && raw[0] != '#') raw = "#" + raw;
            _colorText = raw;
            // A value counts only when it is '#' plus six hex digits, e.g. "1876f2" becomes
            // "#1876F2" and is applied. "#18" stays in _colorText and shows in the box, but the
            // style keeps its last full color.
            if (raw.Length == 7 && raw.Skip(1).All(Uri.IsHexDigit)) Change(_style with { Color = raw });
            else Raise(nameof(ColorText));
        }
    }

    // — Identity elements —
    public string Font
    {
        get => _style.Font;
        set { if (value is not null) Change(_style with { Font = value }); }
    }
    public string FontSize
    {
        get => _style.FontSize;
        set { if (value is not null) Change(_style with { FontSize = value }); }
    }
    public bool ShowLegalName { get => _style.ShowLegalName; set => Change(_style with { ShowLegalName = value }); }
    public bool ShowAddress { get => _style.ShowAddress; set => Change(_style with { ShowAddress = value }); }
    public bool ShowPhone { get => _style.ShowPhone; set => Change(_style with { ShowPhone = value }); }
    public bool ShowEmail { get => _style.ShowEmail; set => Change(_style with { ShowEmail = value }); }
    public bool ShowWebsite { get => _style.ShowWebsite; set => Change(_style with { ShowWebsite = value }); }
    public bool ShowTaxNumber { get => _style.ShowTaxNumber; set => Change(_style with { ShowTaxNumber = value }); }
    public bool ShowRegister { get => _style.ShowRegister; set => Change(_style with { ShowRegister = value }); }
    public bool BothNames { get => _style.BothNames; set => Change(_style with { BothNames = value }); }

    public string HeaderLine { get => _style.HeaderLine ?? ""; set => Change(_style with { HeaderLine = string.IsNullOrWhiteSpace(value) ? null : value }); }

    // — Table —
    public string TableLines
    {
        get => _style.TableLines;
        set { if (value is not null) Change(_style with { TableLines = value }); }
    }
    public bool ZebraRows { get => _style.ZebraRows; set => Change(_style with { ZebraRows = value }); }
    public bool AccentTableHeader { get => _style.AccentTableHeader; set => Change(_style with { AccentTableHeader = value }); }
    public bool ShowLineNumber { get => _style.ShowLineNumber; set => Change(_style with { ShowLineNumber = value }); }
    public bool ShowItemCode { get => _style.ShowItemCode; set => Change(_style with { ShowItemCode = value }); }
    public bool ShowDiscount { get => _style.ShowDiscount; set => Change(_style with { ShowDiscount = value }); }
    public bool ShowLineTax { get => _style.ShowLineTax; set => Change(_style with { ShowLineTax = value }); }
    public bool ShowAmountInWords { get => _style.ShowAmountInWords; set => Change(_style with { ShowAmountInWords = value }); }
    public bool AccentTotal { get => _style.AccentTotal; set => Change(_style with { AccentTotal = value }); }

    // — Footer —
    public string FooterText
    {
        get => _footer;
        set
        {
            if (Set(ref _footer, value ?? "")) { Raise(nameof(RemainingText)); Refresh(); }
        }
    }
    public bool ShowSignatures
    {
        get => _signatures;
        set { if (Set(ref _signatures, value)) Refresh(); }
    }
    /// <summary>
    /// The count uses the trimmed footer, e.g. 5 typed characters give 195. Nothing here stops the
    /// count from going below zero.
    /// </summary>
    public string RemainingText { get => Texts.Format("PrintSetup.Remaining", 200 - FooterText.Trim().Length); }

    /// <summary>A box left blank — or set back to the word it prints by default — stores nothing, so the box prints the word and every language keeps its own. A name someone typed stays.</summary>
    public string Signature1
    {
        get => _style.Signature1 ?? Texts.Get("Print.Sign.Accountant");
        set => Change(_style with { Signature1 = Custom(value, "Print.Sign.Accountant") });
    }
    public string Signature2
    {
        get => _style.Signature2 ?? Texts.Get("Print.Sign.Receiver");
        set => Change(_style with { Signature2 = Custom(value, "Print.Sign.Receiver") });
    }
    public string Signature3
    {
        get => _style.Signature3 ?? "";
        set => Change(_style with { Signature3 = string.IsNullOrWhiteSpace(value) ? null : value });
    }

    /// <summary>
    /// The comparison uses the trimmed input against the default word in the current UI language. A
    /// box set back to that word stores null, so each language prints its own word.
    /// </summary>
    private static string? Custom(string value, string defaultKey) =>
        string.IsNullOrWhiteSpace(value) || value.Trim() == Texts.Get(defaultKey) ? null : value;
    public bool ShowPrintedBy { get => _style.ShowPrintedBy; set => Change(_style with { ShowPrintedBy = value }); }
    public bool ShowPageNumber { get => _style.ShowPageNumber; set => Change(_style with { ShowPageNumber = value }); }

    // — Paper and printing —
    public string DocumentPaper
    {
        get => _style.DocumentPaper;
        set { if (value is not null) Change(_style with { DocumentPaper = value }); }
    }
    public string VoucherPaper
    {
        get => _style.VoucherPaper;
        set { if (value is not null) Change(_style with { VoucherPaper = value }); }
    }
    public string Margins
    {
        get => _style.Margins;
        set { if (value is not null) Change(_style with { Margins = value }); }
    }

    // — The live preview —
    public PrintSampleKind PreviewKind
    {
        get => _kind;
        set { if (Set(ref _kind, value)) Refresh(); }
    }
    public string PreviewLanguage
    {
        get => _language;
        // Anything other than "en" maps to "ar", so there are exactly two preview languages
        // whatever the list offers.
        set { if (Set(ref _language, value == "en" ? "en" : "ar")) Refresh(); }
    }

    /// <summary>The page as a picture — callers render it with a bitmap decoder. Null only before the first render lands, which the panel hides behind a placeholder.</summary>
    public byte[]? PreviewImage
    {
        get => _preview;
        private set { _preview = value; Raise(nameof(PreviewImage)); Raise(nameof(HasPreview)); }
    }
    public bool HasPreview => _preview is not null;

    public string PreviewLabel => Texts.Format("PrintSetup.PreviewLabel",
        PreviewDocument().Page == PrintPage.A4 ? "A4" : "A5");

    /// <summary>The settings as they print now — what Save writes.</summary>
    public CompanyProfile Draft() => _s.Kernel.Profile with
    {
        PrintFooter = string.IsNullOrWhiteSpace(_footer) ? null : _footer.Trim(),
        ShowSignatures = _signatures,
        Print = _style,
        Logo = _logo,
    };

    /// <summary>The model the preview builds, in the sample's language.</summary>
    public PrintDocument PreviewDocument()
    {
        // Texts.Use switches the language only for this build, so the sample's language never
        // leaks into the rest of the UI. The disposal restores it even if Preview throws.
        using (Texts.Use(_language)) return PrintBuilder.Preview(_s, Draft(), _kind);
    }

    private void Change(PrintStyle style)
    {
        // Records compare by value, so setting a property to its current value is a no-op: no
        // notifications and no re-render.
        if (style == _style) return;
        _style = style;
        // Once a full color lands, or any other setting changes, the typed text is dropped, so
        // ColorText reads back the style's color again. A half-typed value is lost on any other
        // edit.
        _colorText = null;       // the style speaks for itself now — the text slot is empty
        RaiseAll();
        Refresh();
    }

    private void LogoChanged() { Raise(nameof(HasLogo)); Raise(nameof(LogoImage)); Refresh(); }

    private void RaiseAll()
    {
        foreach (var p in new[] { nameof(Template), nameof(LogoPosition), nameof(LogoSize), nameof(PresetColor), nameof(ColorText),
            nameof(Font), nameof(FontSize), nameof(ShowLegalName), nameof(ShowAddress),
            nameof(ShowPhone), nameof(ShowEmail), nameof(ShowWebsite), nameof(ShowTaxNumber), nameof(ShowRegister),
            nameof(BothNames), nameof(HeaderLine), nameof(TableLines), nameof(ZebraRows), nameof(AccentTableHeader), nameof(ShowLineNumber),
            nameof(ShowItemCode), nameof(ShowDiscount), nameof(ShowLineTax), nameof(ShowAmountInWords), nameof(AccentTotal),
            nameof(Signature1), nameof(Signature2), nameof(Signature3), nameof(ShowPrintedBy), nameof(ShowPageNumber),
            nameof(DocumentPaper), nameof(VoucherPaper), nameof(Margins) })
            Raise(p);
    }

    private void Refresh()
    {
        if (_loading) return;
        Raise(nameof(PreviewLabel));
        // No printer, nothing to render with — the change already reached the draft, which is all Save needs.
        if (_s.Print?.Printer is not { } printer) return;

        // Each change stamps a new version; a render that finishes after a newer one started is dropped whole, so the page can never repaint out of order.
        int version = ++_version;
        PrintDocument document;
        List<(string Value, PrintDocument Doc)> thumbs;
        try
        {
            document = PreviewDocument();
            // A thumbnail is the same draft wearing another template — independent of the selection, forced to invoice.
            using (Texts.Use(_language))
                thumbs = new[] { "classic", "modern", "minimal" }
                    .Select(t => (t, PrintBuilder.Preview(_s, Draft() with { Print = _style with { Template = t } }, PrintSampleKind.Invoice))).ToList();
        }
        catch (DomainException)
        {
            // A DomainException while building leaves both the page and the thumbnails as they
            // were. The version is already bumped, so any older render still in flight is dropped
            // too.
            return;     // nothing to render against — the last page stays
        }

        // The outer lambda runs on a background thread once the runner is wired; the returned action is the only thing that touches a control.
        Func<Action> render = () =>
        {
            byte[]? page = null;
            var templates = new List<(string Template, byte[]? Image)>();
            try
            {
                // Images runs with 110 for the page and 26 for thumbnails; only the first page is
                // kept. Any failure except running out of memory leaves page or templates partly
                // null, and nulls never overwrite what is shown.
                page = printer.Images(document, 110).FirstOrDefault();
                foreach (var (template, doc) in thumbs)
                    templates.Add((template, printer.Images(doc, 26).FirstOrDefault()));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }   // no raster — the preview keeps what it had

            return () =>
            {
                // Checked on the UI side, after the background work is done, so a slow old render
                // that finishes last still cannot overwrite a newer page or newer thumbnails.
                if (version != _version) return;    // a newer render has this side already
                if (page is not null) PreviewImage = page;
                foreach (var (template, image) in templates)
                    if (image is not null) Templates.First(t => t.Value == template).Image = image;
            };
        };

        // With no runner wired, the render and its apply step both run inline on the calling
        // thread, which is what tests rely on.
        if (RunInBackground is { } run) run(render);
        else render()();
    }

    private void PickLogoFile()
    {
        if (PickFile?.Invoke() is not { } path) return;     // dialog cancelled
        var bytes = File.ReadAllBytes(path);
        // The limit is applied to the raw file size: 400 * 1024 = 409,600 bytes. Base64 stores
        // about a third more. A file at or under the limit is accepted whatever its format.
        if (bytes.Length > PrintStyle.MaxLogoBytes) throw new DomainException(Texts.Format("PrintSetup.LogoTooBig", 400));
        _logo = Convert.ToBase64String(bytes);
        // This writes _style directly rather than through Change, so RaiseAll is called by hand
        // right after. LogoChanged then triggers the render.
        if (_style.LogoPosition == "none") _style = _style with { LogoPosition = "right" };     // adding a logo shows it
        RaiseAll();
        LogoChanged();
    }

    private void Load()
    {
        // _loading must be set before FooterText and ShowSignatures are assigned, because their
        // setters call Refresh; it is cleared before the single Refresh at the end, so a load
        // renders once, not once per setter.
        _loading = true;             // the setters below fire while a profile loads — none of them renders
        var profile = _s.Kernel.Profile;
        // Fields are written directly, not through the setters, so Change never runs here: no
        // equality check, no RaiseAll per field. RaiseAll after _loading is cleared then covers
        // every bound property at once.
        _style = profile.PrintStyle;
        _logo = profile.Logo;
        _colorText = null;
        FooterText = profile.PrintFooter ?? "";
        ShowSignatures = profile.ShowSignatures;
        _loading = false;
        RaiseAll();
        Raise(nameof(HasLogo));
        Raise(nameof(LogoImage));
        Refresh();
    }

    private void Persist()
    {
        SessionCommands.Do(_s, _s.MasterData.SaveCompany, Draft());
        // Reloading after the save re-reads the stored profile, so the page shows what was
        // persisted, not the local draft. Info is set after Load because Load does not clear it.
        Load();
        Info = Texts.Get("PrintSetup.Saved");
    }

    private static IReadOnlyList<Choice<string>> Choices(string prefix, params string[] values) =>
        values.Select(v => new Choice<string>(v, Texts.Get(prefix + v))).ToList();
}

/// <summary>One selectable template plus its preview — the image fills in once the background render lands.</summary>
public sealed class TemplateChoice : ObservableObject
{
    private byte[]? _image;
    public TemplateChoice(string value, string display) { Value = value; Display = display; }
    public string Value { get; }
    public string Display { get; }
    public byte[]? Image { get => _image; set { _image = value; Raise(); } }
}
