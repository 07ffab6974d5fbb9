using System;
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One row of the party cards list, whatever the party's roles.</summary>
public sealed record PartyCardRow(string Code, string Name, string RolesText, string Phone, string Status);

/// <summary>
/// One workspace for every business entity a document can point at.
///
/// A party may hold several roles at once: the same company is often both a
/// customer and a supplier, and keeping its history under one code is the only
/// way to see what a publisher owes and is owed in one place. The focused tab
/// preselects a role for new parties but does not restrict the others.
/// </summary>
public sealed class PartyCardViewModel : CardViewModel<PartyCardRow>
{
    /// <summary>
    /// Fixes the order in which roles are listed in RolesText, independent of the flag values.
    /// </summary>
    private static readonly PartyRoles[] Order =
        { PartyRoles.Customer, PartyRoles.Supplier, PartyRoles.Author,
          PartyRoles.Distributor, PartyRoles.Printer };

    private string _code = "";
    private string _name = "";
    /// <summary>
    /// Unlike code and name, these four fields keep null: Clear sets them to null and Load copies
    /// the stored values as they are.
    /// </summary>
    private string _tax;
    private string _phone;
    private string _email;
    private string _address;
    private bool _active = true;
    private PartyRoles _roles;

    public PartyCardViewModel(ErpSession session, PartyRoles focus) : base(session)
    {
        Focus = focus;
        Reload();
        Clear();
    }

    protected override string OperationName => "SaveParty";

    /// <summary>The tab that was open when the card was opened — preselected, not enforced.</summary>
    public PartyRoles Focus { get; }

    public string ListTitle => Texts.Get("Card.Party.List." + Focus);

    public override string FormTitle => IsNew
        ? Texts.Get("Card.Party.New." + Focus)
        : Texts.Format("Card.Party.Edit", Code);

    public string Code
    {
        get => _code;
        set => Set(ref _code, value ?? "");
    }

    public string Name
    {
        get => _name;
        set => Set(ref _name, value ?? "");
    }

    public string TaxNumber
    {
        get => _tax;
        set => Set(ref _tax, value);
    }

    public string Phone
    {
        get => _phone;
        set => Set(ref _phone, value);
    }

    public string Email
    {
        get => _email;
        set => Set(ref _email, value);
    }

    public string Address
    {
        get => _address;
        set => Set(ref _address, value);
    }

    public bool IsActive
    {
        get => _active;
        set => Set(ref _active, value);
    }

    /// <summary>
    /// HasFlag(None) is always true, so this getter is meant only for single role flags, as the
    /// properties below pass.
    /// </summary>
    private bool Role(PartyRoles r) => _roles.HasFlag(r);

    private void Role(PartyRoles r, bool on, string name)
    {
        // Sets or clears just this role's bit, leaving the others as they are.
        var next = on ? _roles | r : _roles & ~r;
        // No change means no notice and no fresh code suggestion.
        if (next == _roles) return;
        _roles = next;
        Raise(name);
        // The suggested code depends on the roles, so each real change asks for a new one.
        CodeInputsChanged();
    }

    public bool IsCustomer { get => Role(PartyRoles.Customer); set => Role(PartyRoles.Customer, value, nameof(IsCustomer)); }
    public bool IsSupplier { get => Role(PartyRoles.Supplier); set => Role(PartyRoles.Supplier, value, nameof(IsSupplier)); }
    public bool IsDistributor { get => Role(PartyRoles.Distributor); set => Role(PartyRoles.Distributor, value, nameof(IsDistributor)); }
    public bool IsAuthor { get => Role(PartyRoles.Author); set => Role(PartyRoles.Author, value, nameof(IsAuthor)); }
    public bool IsPrinter { get => Role(PartyRoles.Printer); set => Role(PartyRoles.Printer, value, nameof(IsPrinter)); }

    private static string RolesText(PartyRoles roles)
        => string.Join(Texts.ListSeparator, Order.Where(r => roles.HasFlag(r)).Select(r => Texts.Get("Role." + r)));

    protected override IEnumerable<PartyCardRow> AllRows()
        => Session.Kernel.Parties.All
            // The focused tab is a filter, not a separate store; codes sort
            // ordinally so the order does not depend on the culture.
            .Where(p => p.Roles.HasFlag(Focus))
            .OrderBy(p => p.Code, StringComparer.Ordinal)
            .Select(p => new PartyCardRow(p.Code, Names.Of(p), RolesText(p.Roles),
                                          p.Phone ?? "", Texts.Get(p.IsActive ? "Card.Active" : "Card.Inactive")));

    /// <remarks>Code and phone as well as name.</remarks>
    protected override bool Matches(PartyCardRow r, string q)
        => r.Code.Contains(q, StringComparison.OrdinalIgnoreCase) || Has(r.Name, q) || r.Phone.Contains(q);

    protected override PartyCardRow? RowFor(string key) => Rows.FirstOrDefault(r => r.Code == key);

    protected override void Load(PartyCardRow row)
    {
        var p = Session.Kernel.Parties.Get(row.Code);
        Code = p.Code;
        Name = p.Name;
        EnglishName = p.EnglishName ?? "";
        TaxNumber = p.TaxNumber;
        Phone = p.Phone;
        Email = p.Email;
        Address = p.Address;
        IsActive = p.IsActive;
        SetRoles(p.Roles);
    }

    private void SetRoles(PartyRoles roles)
    {
        // Sets the field directly so all five flags land at once, then raises each checkbox and
        // the code suggestion a single time instead of once per role.
        _roles = roles;
        foreach (var n in new[] { nameof(IsCustomer), nameof(IsSupplier), nameof(IsDistributor), nameof(IsAuthor), nameof(IsPrinter) })
            Raise(n);
        CodeInputsChanged();
    }

    /// <remarks>
    /// With no role ticked, the suggested code follows the focused tab.
    /// </remarks>
    public string SuggestCode() => Session.MasterData.NextPartyCode(_roles == PartyRoles.None ? Focus : _roles);

    protected override string NextCode() => SuggestCode();
    protected override string CurrentCode => Code;

    protected override void Clear()
    {
        Code = "";
        Name = EnglishName = "";
        TaxNumber = Phone = Email = Address = null;
        IsActive = true;
        // A new party starts with only the focused role ticked.
        SetRoles(Focus);
    }

    protected override string Persist()
        => SessionCommands.Do(Session, Session.MasterData.SaveParty,
            new Party(IsNew ? "" : Code, Name, _roles, TaxNumber, Phone, Email, Address, IsActive, EnglishName)).Code;
}
