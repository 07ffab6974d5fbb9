/*
 * Edits the company profile held by the session's kernel through one string field per profile
 * member, all kept non-null. The fields load from the stored profile on construction and again on
 * Undo. Save copies them onto the stored profile with a record with-expression and hands the
 * result to SessionCommands.Do with MasterData.SaveCompany. It then reloads and reports success.
 * Every field change also raises PreviewText, which rebuilds the header line through PrintBuilder
 * from the unsaved values.
 */
using System.Runtime.CompilerServices;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Page · File ▸ Company: edits the company profile.</summary>
public sealed class CompanyInfoViewModel : PageViewModel
{
    private readonly ErpSession _s;
    /// <summary>
    /// The fields start empty and are filled by the constructor's Load, so no property ever returns
    /// null.
    /// </summary>
    private string _name = "", _legal = "", _tax = "", _register = "", _address = "", _phone = "", _email = "", _site = "";
    private string _english = "";

    public CompanyInfoViewModel(ErpSession session)
    {
        _s = session;
        // Persist runs through the base class's Attempt rather than directly.
        Save = new RelayCommand(() => Attempt(Persist));
        // Clearing both messages and reloading discards every unsaved edit and restores the stored
        // values.
        Undo = new RelayCommand(() => { Error = null; Info = null; Load(); });
        // Runs last, after both commands exist, so the first Set calls run on a fully built
        // object.
        Load();
    }

    public RelayCommand Save { get; } public RelayCommand Undo { get; }
    public string Hint => Texts.Get("Company.Hint");
    public string IdentityText => Texts.Format("Company.Identity",
        Display.Isolate(_s.Kernel.CompanyId), Display.Isolate(_s.Kernel.BranchId), Display.Isolate(_s.Currency.Code));

    public string Name { get => _name; set => Edit(ref _name, value); }
    public string EnglishName { get => _english; set => Edit(ref _english, value); }
    public string LegalName { get => _legal; set => Edit(ref _legal, value); }
    public string TaxNumber { get => _tax; set => Edit(ref _tax, value); }
    public string CommercialRegister { get => _register; set => Edit(ref _register, value); }
    public string Address { get => _address; set => Edit(ref _address, value); }
    public string Phone { get => _phone; set => Edit(ref _phone, value); }
    public string Email { get => _email; set => Edit(ref _email, value); }
    public string Website { get => _site; set => Edit(ref _site, value); }
    /// <summary>
    /// A null value is stored as "". The preview is re-raised only when Set returns true, so
    /// assigning an unchanged value does not rebuild it.
    /// </summary>
    private void Edit(ref string field, string value, [CallerMemberName] string? name = null)
    { if (Set(ref field, value ?? "", name)) Raise(nameof(PreviewText)); }

    /// <summary>How the printed header will read — PrintBuilder's own line, so what the page shows and what prints cannot drift.</summary>
    public string PreviewText
    {
        get
        {
            // The profile is built from the current, possibly unsaved, field values. EnglishName
            // is not among the arguments, and the last argument is null.
            var line = PrintBuilder.CompanyLine(new CompanyProfile(_s.Kernel.CompanyId, Name, LegalName, TaxNumber,
                CommercialRegister, Address, Phone, Email, Website, null));
            // A null or empty line shows the placeholder text instead of a blank preview.
            return line is { Length: > 0 } ? line : Texts.Get("Company.PreviewEmpty");
        }
    }

    private void Load()
    {
        var p = _s.Kernel.Profile;
        // Optional profile members that are null become "", while Name is copied as is.
        Name = p.Name; EnglishName = p.EnglishName ?? ""; LegalName = p.LegalName ?? ""; TaxNumber = p.TaxNumber ?? "";
        CommercialRegister = p.CommercialRegister ?? ""; Address = p.Address ?? ""; Phone = p.Phone ?? "";
        Email = p.Email ?? ""; Website = p.Website ?? "";
        // Needed because Set reports no change when reloaded values equal the current ones, for
        // example an Undo with no edits, so no setter would raise the preview.
        Raise(nameof(PreviewText));
    }

    private void Persist()
    {
        // Members not listed keep their stored values, and CompanyId is always forced to the
        // kernel's current id.
        var next = _s.Kernel.Profile with
        {
            CompanyId = _s.Kernel.CompanyId,
            Name = Name, LegalName = LegalName, TaxNumber = TaxNumber,
            CommercialRegister = CommercialRegister, Address = Address, Phone = Phone, Email = Email, Website = Website,
            EnglishName = EnglishName
        };
        SessionCommands.Do(_s, _s.MasterData.SaveCompany, next);
        // Reloads so the fields show what Kernel.Profile holds after the save.
        Load();
        // The message uses the kernel's CompanyName as read after the save.
        Info = Texts.Format("Company.Saved", _s.Kernel.CompanyName);
    }
}
