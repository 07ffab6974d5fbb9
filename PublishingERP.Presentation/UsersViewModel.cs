/*
 * Lists user accounts as rows and edits one of them in a form. Selecting a row fills the form from
 * the stored account. New empties the form. Save runs DoSave through Attempt: it collects the
 * ticked permission options into flags, creates or updates the account through SessionCommands,
 * reloads the rows and selects the saved one. The warehouse restriction is editable and sent only
 * while ShowsWarehouse holds.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// Choosing a preset ticks exactly the options whose flags appear in Permissions.
/// </summary>
public sealed record RolePreset(string Title, Permission Permissions);

/// <summary>
/// Account administration.
/// </summary>
public sealed class UsersViewModel : PageViewModel
{
    private readonly ErpSession _s;
    /// <summary>
    /// Null stands for the first Warehouses entry, meaning no restriction to a single warehouse.
    /// </summary>
    private string _warehouse;

    public IReadOnlyList<PermissionOption> Options { get; }

    public IReadOnlyList<RolePreset> Presets { get; }
    public IReadOnlyList<Choice<string>> Warehouses { get; }

    public string WarehouseId
    {
        get => _warehouse;
        set => Set(ref _warehouse, value);
    }

    /// <summary>Only relevant to an account that is not an administrator.</summary>
    public bool ShowsWarehouse => !_admin && Options.Any(o => o.Value == Permission.Warehouse && o.IsChecked);

    public IReadOnlyList<Choice<string>> Languages { get; } = LanguageChoices.All;

    public string Language
    {
        get => _language;
        set => Set(ref _language, value ?? "ar");
    }

    private IReadOnlyList<UserRow> _rows = Array.Empty<UserRow>();
    private bool _isNew = true;
    private bool _active = true;
    private string _id = "", _name = "", _password = "", _confirm = "";
    private string _language = "ar";

    public UsersViewModel(ErpSession session)
    {
        _s = session;
        Options = Permissions.Each.Select(p => new PermissionOption(p)).ToList();
        // ShowsWarehouse depends on this option's tick, so the view must hear about it whenever
        // the tick changes.
        foreach (var o in Options.Where(o => o.Value == Permission.Warehouse))
            o.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PermissionOption.IsChecked)) Raise(nameof(ShowsWarehouse));
            };

        // Index 0 has a null value and means all warehouses. After it come only the Own locations,
        // ordered by Id, labelled "Id — name".
        Warehouses = [new Choice<string>(null, Texts.Get("Users.Warehouse.All")),
            ..session.Kernel.Inventory.Locations.Where(l => l.Kind == LocationKind.Own).OrderBy(l => l.Id, StringComparer.Ordinal)
                .Select(l => new Choice<string>(l.Id, l.Id + " — " + Names.Of(l)))];

        // The Warehouse preset includes Permission.Warehouse, so picking it for a non-admin
        // account makes ShowsWarehouse true.
        Presets =
        [
            new RolePreset(Texts.Get("Role.Preset.Accountant"),
                Permission.Purchases | Permission.Treasury | Permission.Accounting | Permission.Inventory | Permission.Reports | Permission.Taxes),
            new RolePreset(Texts.Get("Role.Preset.Sales"),
                Permission.Sales | Permission.Inventory),
            new RolePreset(Texts.Get("Role.Preset.Warehouse"),
                Permission.Inventory | Permission.Warehouse),
            new RolePreset(Texts.Get("Role.Preset.Manager"),
                Permission.Inventory | Permission.Reports | Permission.Manufacturing),
            new RolePreset(Texts.Get("Role.Preset.Viewer"),
                Permission.Inventory),
        ];

        New = new RelayCommand(() => { Error = Info = null; Clear(); });
        Save = new RelayCommand(() => Attempt(DoSave));

        // Clear runs after the load so the form opens in the new-account state.
        Attempt(() => Reload());
        Clear();
    }

    public IReadOnlyList<UserRow> Rows { get => _rows; private set => Set(ref _rows, value); }

    public bool IsNew
    {
        get => _isNew;
        // FormTitle reads IsNew, so the view is told only when the value really changes.
        private set { if (Set(ref _isNew, value)) Raise(nameof(FormTitle)); }
    }

    public string FormTitle => IsNew ? Texts.Get("Users.New") : Texts.Format("Users.Edit", UserId);

    public string UserId { get => _id; set => Set(ref _id, value ?? ""); }
    public string DisplayName { get => _name; set => Set(ref _name, value ?? ""); }
    public string Password { get => _password; set => Set(ref _password, value ?? ""); }
    public string PasswordConfirm { get => _confirm; set => Set(ref _confirm, value ?? ""); }

    public bool IsActive
    {
        get => _active;
        set => Set(ref _active, value);
    }

    private bool _admin;

    public bool IsAdmin
    {
        get => _admin;
        set
        {
            // Both derived properties read _admin, so they are re-raised on a real change.
            if (Set(ref _admin, value))
            {
                Raise(nameof(PermissionsEnabled));
                Raise(nameof(ShowsWarehouse));
            }
        }
    }

    public bool PermissionsEnabled => !_admin;

    private RolePreset _preset;

    public RolePreset Preset
    {
        get => _preset;
        set
        {
            // A null preset, as set by Clear, leaves the ticks untouched. Any other preset
            // overwrites every option: Sales ticks Sales and Inventory and clears the rest.
            if (!Set(ref _preset, value) || value is null) return;
            foreach (var o in Options) o.IsChecked = value.Permissions.HasFlag(o.Value);
        }
    }

    public RelayCommand New { get; }
    public RelayCommand Save { get; }

    private UserRow _selected;

    public UserRow Selected
    {
        get => _selected;
        set
        {
            // The row carries only display text, so the full account is looked up by UserId. The
            // password fields are blanked because an empty password on update keeps the old one.
            // Every option shows ticked for an admin. A warehouse is matched ignoring case, and no
            // match falls back to null.
            if (!Set(ref _selected, value) || value is null) return;
            var u = _s.Users.Find(value.UserId);
            Error = Info = null;
            UserId = u.UserId;
            DisplayName = u.DisplayName;
            Password = PasswordConfirm = "";
            IsActive = u.IsActive;
            IsAdmin = u.IsAdmin;
            Language = u.Language;
            foreach (var o in Options)
                o.IsChecked = u.IsAdmin || u.Permissions.HasFlag(o.Value);
            WarehouseId = Warehouses.FirstOrDefault(w => string.Equals(w.Value, u.WarehouseId, StringComparison.OrdinalIgnoreCase))?.Value;
            IsNew = false;
        }
    }

    private static string RoleText(UserAccount u)
    {
        if (u.IsAdmin) return Texts.Get("Users.Admin");
        // For a non-admin account, the translated name of each set flag, in Permissions.Each
        // order, joined by the list separator.
        return string.Join(Texts.ListSeparator, Permissions.Each.Where(p => u.Permissions.HasFlag(p)).Select(p => Texts.Get("Perm." + p)));
    }

    private string WarehouseText(UserAccount u)
    {
        // A restricted warehouse wins. Otherwise "all" is shown only to accounts that can use the
        // warehouse, and an empty string to the rest.
        var restricted = u.RestrictedWarehouse();
        if (restricted is not null) return Names.Location(_s, restricted);
        return u.IsAdmin || u.Permissions.HasFlag(Permission.Warehouse) ? Texts.Get("Users.Warehouse.All") : "";
    }

    private void Reload(string select = null)
    {
        Rows = _s.Users.All().Select(u => new UserRow(u.UserId, u.DisplayName,
            RoleText(u), Texts.Get(u.IsActive ? "Card.Active" : "Card.Inactive"), WarehouseText(u))).ToList();
        // _selected is cleared first so that assigning Selected counts as a change and refills the
        // form.
        if (select is not null) { _selected = null; Selected = Rows.FirstOrDefault(r => r.UserId == select); }
    }

    private void Clear()
    {
        // Setting the field directly bypasses the setter, which ignores null; the view is then
        // notified explicitly.
        _selected = null;
        Raise(nameof(Selected));
        UserId = DisplayName = Password = PasswordConfirm = "";
        IsActive = true;
        IsAdmin = false;
        Language = "ar";
        Preset = null;
        foreach (var o in Options) o.IsChecked = false;
        WarehouseId = null;
        IsNew = true;
    }

    private void DoSave()
    {
        // Nothing is sent without a signed-in user or with mismatched passwords.
        var actor = _s.CurrentUser ?? throw new DomainException(Texts.Get("Users.AdminOnly"));
        if (Password != PasswordConfirm) throw new DomainException(Texts.Get("Setup.PasswordMismatch"));
        // The ticked options are ORed onto None, so no ticks give None.
        var perm = Options.Where(o => o.IsChecked).Aggregate(Permission.None, (a, o) => a | o.Value);
        // Admins and accounts without Warehouse permission send null even if a warehouse was
        // picked.
        var warehouse = ShowsWarehouse ? WarehouseId : null;
        var saved = IsNew
            ? SessionCommands.Do(_s, _s.UserAdmin.Create, actor, UserId, DisplayName, Password, IsAdmin, perm, Language, warehouse)
            : SessionCommands.Do(_s, _s.UserAdmin.Update, actor, UserId, DisplayName, Password.Length == 0 ? null : Password,
                 IsActive, IsAdmin, perm, Language, warehouse);
        // Reselecting the saved account leaves the form in edit mode with its stored values.
        Reload(select: saved.UserId);
        Info = Texts.Format("Users.Saved", saved.UserId);
    }
}
