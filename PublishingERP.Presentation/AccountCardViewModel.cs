using System;
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// One shaped row of the account cards list. Display-only projection: the
/// recursion from the chart root becomes an indent here, so each account sits
/// under its group instead of in plain sort order.
/// </summary>
/// <param name="Depth">
/// How far below the chart root the account sits.
/// </param>
/// <param name="IsGroup">
/// True when the account is a group and cannot be posted to.
/// </param>
public sealed record AccountCardRow(string Code, string Name, int Depth, bool IsGroup, string TypeText)
{
    /// <summary>The name, shifted to show where it sits. Presentation concern, so it lives here rather than on the domain <see cref="Account"/>.</summary>
    public string IndentedName
        => string.Concat(Enumerable.Repeat("\u2003\u2003", Depth)) + Name;   // em spaces: visible at any DPI, unlike plain spaces
}

/// <summary>An enum with its shelf label, for a dropdown that stores the value.</summary>
public sealed record Choice<T>(T Value, string Display);

/// <summary>
/// The chart of accounts as an operator's card.
///
/// Accounts are created, edited and deleted here; the parent box offers group
/// accounts only, and a root type is chosen only when there is no parent.
/// </summary>
public sealed class AccountCardViewModel : CardViewModel<AccountCardRow>
{
    private Choice<string> _parent = null!;
    private Choice<AccountType> _rootType = null!;
    private bool _canDelete;

    public IReadOnlyList<Choice<string>> Parents { get; private set; } = Array.Empty<Choice<string>>();

    public AccountCardViewModel(ErpSession session) : base(session)
    {
        RootTypes = Enum.GetValues<AccountType>()
                        .Select(t => new Choice<AccountType>(t, Texts.Get("AccountType." + t)))
                        .ToList();
        // Delete goes through Attempt, so a failure from the delete command is handled there
        // rather than escaping the button handler.
        Delete = new RelayCommand(() => Attempt(Remove));
        // Reload must run before Clear, because Clear picks its default parent from Parents, which
        // only AllRows fills; with Parents still empty, Parents[0] would throw.
        Reload();
        Clear();
    }

    protected override string OperationName => "SaveAccount";

    /// <summary>
    /// Opens straight onto one account's record. This is what a drill-through
    /// lands on: the cashier reached the card because a balance figure points
    /// here, and an empty form would make them search for what they already
    /// named.
    /// </summary>
    public AccountCardViewModel Open(string code) { Reload(code); return this; }

    public override string FormTitle => IsNew
        ? Texts.Get("Card.Account.New")
        : Texts.Format("Card.Account.Edit", Code);

    /// <summary>The root types, offered only when the parent is "none".</summary>
    public IReadOnlyList<Choice<AccountType>> RootTypes { get; }

    private string _code = "";
    private string _name = "";
    private string _usage = "";
    private bool _postable = true;

    public string Code { get => _code; set => Set(ref _code, value ?? ""); }

    public string Name { get => _name; set => Set(ref _name, value ?? ""); }

    public bool IsPostable
    {
        get => _postable;
        set { if (Set(ref _postable, value)) CodeInputsChanged(); }
    }

    public bool CanDelete
    {
        get => _canDelete;
        private set => Set(ref _canDelete, value);
    }

    public bool ShowDelete => !IsNew;

    public RelayCommand Delete { get; }

    /// <summary>What is referencing this account — shown before the cashier tries to delete it.</summary>
    public string Usage
    {
        get => _usage;
        private set => Set(ref _usage, value);
    }

    /// <summary>"No parent" means the account is a root and <see cref="RootType"/> says what kind.</summary>
    public Choice<string> Parent
    {
        get => _parent;
        set
        {
            if (Set(ref _parent, value))
            {
                Raise(nameof(IsRoot));
                Raise(nameof(TypeText));
                CodeInputsChanged();
            }
        }
    }

    public Choice<AccountType> RootType
    {
        get => _rootType;
        set { if (Set(ref _rootType, value)) Raise(nameof(TypeText)); }
    }

    public bool IsRoot => Parent?.Value is null;

    /// <summary>
    /// What the account class will be filed under. Shown rather than chosen
    /// where the parent determines it.
    /// </summary>
    public string TypeText
    {
        get
        {
            if (Parent?.Value is { } p && Session.Kernel.Chart.Find(p) is { } parent)
                return Texts.Get("AccountType." + parent.Type);
            return RootType?.Display ?? "";
        }
    }

    protected override IEnumerable<AccountCardRow> AllRows()
    {
        var chart = Session.Kernel.Chart;
        // Roots have a null ParentCode and are grouped under the empty key, so Walk("") starts
        // from them.
        var byParent = chart.All.ToLookup(a => a.ParentCode ?? "");

        // Pre-order from the root, so a child sits straight under its group
        // and any depth follows for free.
        var ordered = new List<Account>();
        void Walk(string? p)
        {
            // Siblings in ordinal code order.
            foreach (var a in byParent[p ?? ""].OrderBy(a => a.Code, StringComparer.Ordinal))
            {
                ordered.Add(a);
                Walk(a.Code);
            }
        }
        Walk("");

        // Recomputed per row by climbing parents, so an account three levels down gets Depth 3.
        // Get is expected to find every parent code; a parent outside the chart would fail here.
        int Depth(Account a) => a.ParentCode is null ? 0 : 1 + Depth(chart.Get(a.ParentCode));

        // The parent box offers groups only, and says where each one sits: two
        // parents with the same name are otherwise only told apart by reading
        // codes off the grid.
        Parents = new[] { new Choice<string>(null, Texts.Get("Card.Account.NoParent")) }
                        .Concat(ordered.Where(a => !a.IsPostable)
                                       .Select(a => new Choice<string>(a.Code, a.Code + " — " + Names.Of(a))))
                        .ToList();
        // Parents is replaced by AllRows rather than set through a property with change notice, so
        // the change has to be raised by hand.
        Raise(nameof(Parents));

        return ordered.Select(a => new AccountCardRow(a.Code, Names.Of(a), Depth(a), !a.IsPostable,
                                                      Texts.Get("AccountType." + a.Type)));
    }

    /// <remarks>
    /// Code as well as name, so an exact number finds its row while it is
    /// still being typed.
    /// </remarks>
    protected override bool Matches(AccountCardRow r, string q)
        => r.Code.Contains(q, StringComparison.OrdinalIgnoreCase) || Has(r.Name, q);

    protected override AccountCardRow? RowFor(string key) => Rows.FirstOrDefault(r => r.Code == key);

    protected override void Load(AccountCardRow row)
    {
        var a = Session.Kernel.Chart.Get(row.Code);
        Code = a.Code;
        Name = a.Name;
        EnglishName = a.EnglishName ?? "";
        IsPostable = a.IsPostable;
        // A parent that is not offered, such as one that is no longer a group, falls back to "no
        // parent".
        Parent = Parents.FirstOrDefault(p => p.Value == a.ParentCode) ?? Parents[0];
        // First throws if the account's type has no entry, but RootTypes is built from every
        // AccountType value.
        RootType = RootTypes.First(t => t.Value == a.Type);

        var uses = Session.MasterData.UsesOf(a.Code);
        // Delete is allowed only when nothing references the account; Remove checks this again
        // before acting.
        CanDelete = uses.Count == 0;
        // Each use becomes one phrase from its kind and count, joined by the localized separator,
        // after the "cannot delete" text.
        Usage = uses.Count == 0
            ? Texts.Get("Card.Account.Unused")
            : Texts.Get("Card.Account.CannotDelete") + " "
              + string.Join(Texts.Get("Card.Account.UseSeparator"),
                  uses.Select(u => Texts.Format("Card.Account.Use." + u.Kind, u.Count)));
    }

    protected override void OnIsNewChanged() => Raise(nameof(ShowDelete));

    /// <remarks>
    /// Creation defaults to a postable account under the first group, falling
    /// back to "no parent" when the chart has no groups.
    /// </remarks>
    protected override void Clear()
    {
        Code = Name = EnglishName = "";
        IsPostable = true;
        // Skip(1) passes over "no parent", so the first group is taken, in tree order, if one
        // exists.
        Parent = Parents.Skip(1).FirstOrDefault() ?? Parents[0];
        RootType = RootTypes[0];
        Usage = "";
        // A new account cannot be deleted, whatever CanDelete was for the record shown before.
        CanDelete = false;
    }

    /// <summary>
    /// The suggestion depends on the parent and on whether the account is postable, which is why
    /// both setters call CodeInputsChanged.
    /// </summary>
    protected override string NextCode() => Session.MasterData.NextAccountCode(Parent?.Value, IsPostable);
    protected override string CurrentCode => Code;

    protected override string Persist()
        => SessionCommands.Do(Session, Session.MasterData.SaveAccount,
                IsNew ? "" : Code, Name, Parent?.Value, IsPostable,
                IsRoot ? RootType?.Value : null, EnglishName)
            .Code;

    private void Remove()
    {
        if (IsNew || !CanDelete) return;
        // The code is copied before Clear empties Code, so the message still names the deleted
        // account.
        var code = Code;
        SessionCommands.Do(Session, Session.MasterData.DeleteAccount, code);
        // Reload drops the deleted row and rebuilds Parents, in case the deleted account was a
        // group.
        Reload();
        Selected = null;
        Clear();
        IsNew = true;
        Info = Texts.Format("Card.Account.Deleted", Display.Isolate(code));
    }
}
