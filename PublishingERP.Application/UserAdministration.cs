/*
 * Holds user accounts, permission checks and password hashing. PermissionGuard maps an operation
 * name to one permission flag. Active admins pass every operation, an operation missing from the
 * map is refused to everyone else, and other users need the mapped flag. AuthorizeLocation
 * separately confines a non-admin who has a warehouse to that one store. UserAdministration
 * creates and updates accounts only for an active admin. It normalises ids, languages, permission
 * flags and the warehouse, and refuses an update that would leave no active admin. PasswordHasher
 * writes a self-describing string that Verify parses back, salt and iteration count included.
 */
using System.Security.Cryptography;
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>الصلاحيات المفردة، بلا <c>None</c> ولا <c>All</c>.</summary>
public static class Permissions
{
    /// <summary>
    /// Distinct drops enum names that share a numeric value, so each flag appears once.
    /// </summary>
    public static IReadOnlyList<Permission> Each { get; } = Enum.GetValues<Permission>().Where(p => p != Permission.None && p != Permission.All).Distinct().ToList();
}

/// <summary>مستخدم مؤسسة. كلمة المرور لا تحفظ إلا مجزّأة.</summary>
/// <remarks>
/// الصلاحيات علامات، الإدارة علم مستقل عنها. نشط ومدير يفتح باب القفل، نشط ومقيَّد يبلغ علامته، والموقف لا يفتحه.
/// </remarks>
public sealed record UserAccount(string UserId, string DisplayName, string PasswordHash, bool IsActive, DateTime CreatedAtUtc, bool IsAdmin = false, Permission Permissions = Permission.None, string Language = UserLanguages.Arabic, string? WarehouseId = null)
{
    /// <summary>
    /// Can needs every bit of p, while CanAny needs just one. With p = Sales|Purchases and a user
    /// holding Sales only, Can is false and CanAny is true. An inactive user fails both, admin or
    /// not.
    /// </summary>
    public bool Can(Permission p) => IsActive && (IsAdmin || (Permissions & p) == p);
    public bool CanAny(Permission p) => IsActive && (IsAdmin || (Permissions & p) != 0);

    /// <summary>المخزن الذي يحصر عمله؛ المدير وغير المقيَّد بلا حصر.</summary>
    public string? RestrictedWarehouse() => IsAdmin ? null : WarehouseId;
}

/// <summary>لغات الواجهة.</summary>
public static class UserLanguages
{
    public const string Arabic = "ar";
    public const string English = "en";
    public static readonly IReadOnlyList<string> All = [Arabic, English];

    public static string Validate(string? language)
    {
        // " EN " becomes "en"; null becomes an empty string, which is rejected.
        var l = (language ?? "").Trim().ToLowerInvariant();
        return All.Contains(l) ? l : throw new DomainException($"لغة غير معروفة: {language}");
    }
}

/// <summary>
/// الحارس الذي يفرض الصلاحيات ومقيّد المخزن، وهو مركّب لا أحدهما.
/// </summary>
public sealed class PermissionGuard : IOperationGuard
{
    private readonly UserAccount _user;
    public PermissionGuard(UserAccount user) => _user = user;

    /// <summary>
    /// Keys are matched ordinally, so the case of an operation name must be exact. Requesting a
    /// write-off needs Inventory, while posting or rejecting it needs Publishing.
    /// </summary>
    private static readonly Dictionary<string, Permission> Map = new(StringComparer.Ordinal) {
        ["Quote"] = Permission.Sales,
        ["Buy"] = Permission.Purchases,
        ["Expense"] = Permission.Purchases,
        ["ReturnToSupplier"] = Permission.Purchases,
        ["Sell"] = Permission.Sales,
        ["SyncShift"] = Permission.PointOfSale,
        ["CloseShift"] = Permission.PointOfSale,
        ["ReturnReceipt"] = Permission.PointOfSale,
        ["Return"] = Permission.Sales,
        ["Receipt"] = Permission.Vouchers,
        ["Payment"] = Permission.Vouchers,
        ["Journal"] = Permission.Journal,
        ["Opening"] = Permission.Journal,
        ["OpeningStock"] = Permission.Journal,
        ["Reverse"] = Permission.Journal,
        ["RequestEditEntry"] = Permission.Journal,
        ["RequestCancelEntry"] = Permission.Journal,
        ["SaveAccount"] = Permission.Cards,
        ["DeleteAccount"] = Permission.Cards,
        ["SaveParty"] = Permission.Cards,
        ["SaveItem"] = Permission.Cards,
        ["SetCover"] = Permission.Cards,
        ["SaveLocation"] = Permission.Cards,
        ["ImportParties"] = Permission.Cards,
        ["ImportItems"] = Permission.Cards,
        ["Transfer"] = Permission.Inventory,
        ["SaveBins"] = Permission.Inventory,
        ["SaveCartons"] = Permission.Inventory,
        ["PrepareIssue"] = Permission.Inventory,
        ["DeliverIssue"] = Permission.Inventory,
        ["CancelIssue"] = Permission.Inventory,
        ["CountReceipt"] = Permission.Inventory,
        ["DispatchTransfer"] = Permission.Inventory,
        ["ReceiveTransfer"] = Permission.Inventory,
        ["InspectReturn"] = Permission.Inventory,
        ["OpenFair"] = Permission.Inventory,
        ["CloseFair"] = Permission.Inventory,
        ["RequestWriteOff"] = Permission.Inventory,
        ["PostWriteOffRequest"] = Permission.Publishing,
        ["RejectWriteOff"] = Permission.Publishing,
        ["SaveStocktake"] = Permission.Inventory,
        ["CancelStocktake"] = Permission.Inventory,
        ["SetBudget"] = Permission.Budget,
        ["ClearBudget"] = Permission.Budget,
        ["SaveBook"] = Permission.Cards,
        ["SaveEdition"] = Permission.Cards,
        ["SaveTitle"] = Permission.Cards,
        ["SaveContract"] = Permission.Cards,
        ["ClosePeriod"] = Permission.Periods,
        ["ReopenPeriod"] = Permission.Periods,
        ["CloseYear"] = Permission.Periods,
        ["BuyPrePublicationService"] = Permission.Publishing,
        ["ReceivePrintedBooks"] = Permission.Publishing,
        ["ReceiveCountedPrint"] = Permission.Publishing,
        ["OrderPrinting"] = Permission.Publishing,
        ["OrderPurchase"] = Permission.Purchases,
        ["ReceivePrinterInvoice"] = Permission.Publishing,
        ["SellCash"] = Permission.Sales,
        ["DeliverOnConsignment"] = Permission.Publishing,
        ["ReportConsignmentSale"] = Permission.Publishing,
        ["ReturnFromConsignment"] = Permission.Publishing,
        ["WriteOff"] = Permission.Publishing,
        ["AccrueRoyalty"] = Permission.Publishing,
        ["AccrueLumpSum"] = Permission.Publishing,
    };

    /// <summary>الصلاحية المشترطة لاسم عملية، أو <c>null</c> إن كانت للمدير وحده.</summary>
    public static Permission? For(string operation) => Map.TryGetValue(operation, out var p) ? p : null;

    public void Authorize(string operation)
    {
        // An active admin bypasses the map, unmapped operations included. An inactive admin falls
        // through, and Can then refuses because IsActive is false.
        if (_user.IsAdmin && _user.IsActive) { return; }
        var needed = For(operation) ?? throw new DomainException($"العملية «{operation}» للمدير وحده.");
        if (!_user.Can(needed))
        {
            throw new DomainException($"المستخدم {_user.UserId} لا يملك صلاحية هذه العملية.");
        }
    }

    /// <summary>أمين المخزن لا يتعدى على غير مخزنه، ولا مدير ولا غير مقيَّد.</summary>
    public void AuthorizeLocation(string operation, string locationId)
    {
        // Null for admins and for users with no warehouse, who are therefore not confined.
        var warehouse = _user.RestrictedWarehouse();
        if (warehouse is null) { return; }
        // The location id is trimmed and compared ignoring case; a null id becomes empty and fails
        // for any confined user.
        if (!string.Equals(warehouse, (locationId ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException($"المستخدم {_user.UserId} مقيَّد بالمخزن {warehouse}، والعملية على المخزن {locationId}.");
        }
    }
}

/// <summary>
/// إدارة المستخدمين، للمدير وحده.
/// </summary>
public sealed class UserAdministration
{
    private readonly IUserDirectory _users;
    private readonly IClock _clock;
    private readonly InventoryEngine? _inventory;

    public UserAdministration(IUserDirectory users, IClock clock, InventoryEngine? inventory = null)
    {
        _users = users;
        _clock = clock;
        _inventory = inventory;
    }

    /// <summary>معرّف المخزن المدخل، مع التحقق بمخازن الدار. ليس للمدير.</summary>
    private string? Warehouse(string? warehouseId, bool isAdmin)
    {
        var id = (warehouseId ?? "").Trim();
        // An admin is never stored with a warehouse, even if one is supplied.
        if (id.Length == 0 || isAdmin)
        {
            return null;
        }
        // A warehouse can only be checked when an InventoryEngine was given to the constructor.
        if (_inventory is null)
        {
            throw new DomainException("تقييد المستخدم بمخزن يحتاج مخازن الدار.");
        }
        var location = _inventory.FindLocation(id) ?? throw new DomainException($"مخزن أمين المخزن غير معرّف: {id}");
        if (location.Kind != LocationKind.Own)
        {
            throw new DomainException($"الموقع «{location.Name}» موقع أمانة لدى موزّع، لا مخزن للدار يُقيَّد به أمين المخزن.");
        }
        // The location's own Id is stored, not the typed text, so its spelling follows the
        // warehouse record.
        return location.Id;
    }

    private static void RequireAdmin(UserAccount actor)
    {
        // An admin flag alone is not enough; a deactivated admin is refused too.
        if (!actor.IsAdmin || !actor.IsActive)
        {
            throw new DomainException("إدارة المستخدمين للمدير وحده.");
        }
    }

    /// <summary>
    /// This overload passes no warehouse, so the new account is unrestricted.
    /// </summary>
    public UserAccount Create(UserAccount actor, string userId, string displayName, string password, bool isAdmin, Permission permissions, string? language = null)
        => Create(actor, userId, displayName, password, isAdmin, permissions, language, warehouseId: null);

    public UserAccount Create(UserAccount actor, string userId, string displayName, string password, bool isAdmin, Permission permissions, string? language, string? warehouseId)
    {
        RequireAdmin(actor);
        var lang = UserLanguages.Validate(language ?? UserLanguages.Arabic);
        // Ids are lowercased before validation and the duplicate check, so "ABC" and "abc"
        // collide.
        userId = (userId ?? "").Trim().ToLowerInvariant();
        UserRules.Validate(userId, displayName, password);
        if (_users.Find(userId) is not null)
        {
            throw new DomainException($"المعرّف {userId} مستعمل.");
        }
        // New accounts start active. Admins get All, and others have their flags masked with All
        // so bits outside known permissions are dropped. The warehouse is resolved last and may
        // still throw before anything is added.
        var user = new UserAccount(userId, displayName.Trim(), PasswordHasher.Hash(password), true, _clock.UtcNow, isAdmin, isAdmin ? Permission.All : permissions & Permission.All, lang, Warehouse(warehouseId, isAdmin));
        _users.Add(user);
        return user;
    }

    /// <remarks>كلمة المرور فارغة لا تغيّر شيئاً، ما عدا ذلك ثماني أحرف.</remarks>
    public UserAccount Update(UserAccount actor, string userId, string displayName, string newPassword, bool isActive, bool isAdmin, Permission permissions, string? language = null)
        => Update(actor, userId, displayName, newPassword, isActive, isAdmin, permissions, language, warehouseId: _users.Find(userId)?.WarehouseId);

    /// <summary>
    /// The shorter overload passes the stored WarehouseId, so omitting a warehouse keeps the
    /// current restriction.
    /// </summary>
    public UserAccount Update(UserAccount actor, string userId, string displayName, string newPassword, bool isActive, bool isAdmin, Permission permissions, string? language, string? warehouseId)
    {
        RequireAdmin(actor);
        var existing = _users.Find(userId) ?? throw new DomainException($"مستخدم غير معرّف: {userId}");
        // A null language keeps the account's current one.
        var lang = UserLanguages.Validate(language ?? existing.Language);
        if (string.IsNullOrWhiteSpace(displayName))
        {
            throw new DomainException("الاسم الظاهر للمستخدم مطلوب.");
        }

        // كلمة المرور فارغة لا تغير الحالي.
        var hash = existing.PasswordHash;
        // A whitespace-only password is not empty, so it is checked and hashed. New passwords are
        // checked here only against the display name and the minimum length.
        if (!string.IsNullOrEmpty(newPassword))
        {
            UserRules.NameIsNotPassword(displayName, newPassword);
            if (newPassword.Length < UserRules.MinPasswordLength)
            {
                throw new DomainException("كلمة المرور 8 أحرف على الأقل.");
            }
            hash = PasswordHasher.Hash(newPassword);
        }

        // This compares ids exactly, so an admin cannot deactivate or demote their own account
        // through this method.
        if (existing.UserId == actor.UserId && (!isActive || !isAdmin))
        {
            throw new DomainException("لا يوقف المدير نفسه ولا ينزع عن نفسه الإدارة.");
        }

        // Flags and warehouse are recomputed as in Create: promoting to admin grants All and
        // clears any warehouse.
        var updated = existing with
        {
            DisplayName = displayName.Trim(),
            PasswordHash = hash,
            IsActive = isActive,
            IsAdmin = isAdmin,
            Permissions = isAdmin ? Permission.All : permissions & Permission.All,
            Language = lang,
            WarehouseId = Warehouse(warehouseId, isAdmin),
        };

        // لا يبقى النظام بلا مدير نشط.
        if (!updated.IsAdmin || !updated.IsActive)
        {
            // The edited account is excluded. With two active admins, demoting one passes; with
            // only one, the update is refused.
            var othersAdmin = _users.All().Any(u => u.UserId != updated.UserId && u.IsAdmin && u.IsActive);
            if (!othersAdmin)
            {
                throw new DomainException("يبقى مدير نشط واحد على الأقل.");
            }
        }
        // The directory receives the acting user and the time alongside the new record.
        _users.Update(updated, actor.UserId, _clock.UtcNow);
        return updated;
    }
}

/// <summary>تفضيلات يضبطها المستخدم لنفسه.</summary>
public static class UserPreferences
{
    /// <summary>يضبط اللغة.</summary>
    public static UserAccount SetOwnLanguage(IUserDirectory users, IClock clock, UserAccount actor, string language)
    {
        // The language is validated first, and the account is reloaded from the directory rather
        // than taken from actor. No admin right is needed.
        var lang = UserLanguages.Validate(language);
        var user = users.Find(actor.UserId) ?? throw new DomainException($"مستخدم غير معرّف: {actor.UserId}");
        if (!user.IsActive)
        {
            throw new DomainException("المستخدم موقوف.");
        }
        // An unchanged language returns without writing to the directory.
        if (user.Language == lang)
        {
            return user;
        }
        var updated = user with { Language = lang };
        users.Update(updated, actor.UserId, clock.UtcNow);
        return updated;
    }
}

/// <summary>تجزئة كلمات المرور. PBKDF2 بعدد تكرار عالٍ، والعدّ في قيمة التجزئة فيبقى التحقّق حيث خُزّن.</summary>
public static class PasswordHasher
{
    /// <summary>
    /// Verify reads the count from the stored string, so hashes made with a different count still
    /// verify.
    /// </summary>
    public const int Iterations = 210_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const string Scheme = "pbkdf2-sha256";

    public static string Hash(string password)
    {
        // A fresh random salt each call makes two hashes of the same password differ.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var digest = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        // Format: scheme$iterations$salt$digest, with salt and digest in Base64.
        return $"{Scheme}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(digest)}";
    }

    public static bool Verify(string password, string stored)
    {
        var parts = stored.Split('$');
        // A malformed string returns false instead of throwing: wrong field count, another scheme,
        // or a non-positive count.
        if (parts.Length != 4 || parts[0] != Scheme || !int.TryParse(parts[1], out var iterations) || iterations < 1)
        {
            return false;
        }
        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }
        // The derived length follows the stored digest, so the comparison is between equal-length
        // arrays.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected); // لا يعرف الزمن منه.
    }
}
