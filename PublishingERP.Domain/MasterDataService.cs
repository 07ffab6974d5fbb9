/*
 * Validates and stores the master cards that ledger entries and stock moves rest on: accounts,
 * budget lines, parties, stock items, locations, books, editions, author contracts and the company
 * profile. Each Save method takes an audit stamp, normalizes text through Clean, RequireCode and
 * RequireName, and generates a code through CardCodes when none is given. It then checks the card
 * against existing entries, moves and catalog links. An equal stored card is returned without
 * writing or logging; otherwise the card is put into its registry and a Card.Created or
 * Card.Updated record is written. SaveTitle and NewPrinting chain these saves, so their checks
 * apply in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PublishingERP.Domain;

/// <summary>
/// البطاقات الأساسية التي تعتمد عليها كل القيود: الحسابات، الأطراف، الأصناف، والمواقع المخزنية.
/// تعديل أي منها يمر من هنا لأسباب واحدة: لا تعديل عليها يخلّف قيودًا بلا معنى، فإن التعديل يقتفي
/// القيود القائمة قبل أن يقبله، وإن قبله سجّله في سجل التدقيق.
/// </summary>
public sealed class MasterDataService
{
    private readonly ChartOfAccounts _chart;
    private readonly Ledger _ledger;
    private readonly InventoryEngine _inventory;
    private readonly PartyRegistry _parties;
    private readonly PublishingCatalog _catalog;
    private readonly CompanyRegistry _company;
    private readonly BudgetRegistry _budget;
    private readonly AuditContext _audit;
    private readonly AuditLog _log;
    /// <summary>
    /// Optional; when null, role links count as zero in UsesOf and DeleteAccount refuses to run at
    /// all.
    /// </summary>
    private readonly AccountMapping? _mapping;
    /// <summary>
    /// Optional; when null, no point-of-sale device is counted as using an account.
    /// </summary>
    private readonly PointOfSaleRegistry? _pos;
    /// <summary>
    /// Read only by UsesOf, and only on its fallback path when an account has no live journal
    /// lines.
    /// </summary>
    private readonly EntryRequestBook? _requests;

    public MasterDataService(ChartOfAccounts chart, Ledger ledger, InventoryEngine inventory,
        PartyRegistry parties, AuditContext audit, AuditLog log, PublishingCatalog? catalog = null,
        CompanyRegistry? company = null, BudgetRegistry? budget = null, AccountMapping? mapping = null,
        PointOfSaleRegistry? pos = null, EntryRequestBook? requests = null)
    {
        _mapping = mapping;
        _pos = pos;
        _requests = requests;
        _chart = chart;
        _ledger = ledger;
        _inventory = inventory;
        _parties = parties;
        // Catalog, company and budget fall back to new instances created here; the catalog one
        // stays reachable from outside only through the Catalog property.
        _catalog = catalog ?? new PublishingCatalog();
        _company = company ?? new CompanyRegistry();
        _budget = budget ?? new BudgetRegistry();
        _audit = audit;
        _log = log;
    }

    /// <summary>الخط الشهري لحساب إيراد أو مصروف (DE-020).</summary>
    public BudgetLine SaveBudgetLine(BudgetLine line)
    {
        // The stamp is taken before any check, so a rejected line throws without logging anything.
        var stamp = _audit.Stamp();
        // RequireCode rejects a blank code or one with inner spaces before the chart lookup;
        // unknown codes are left to the chart's Get.
        Account account = _chart.Get(RequireCode(line.AccountCode, "الحساب"));
        // Only revenue and expense accounts carry a budget; asset, liability and other types throw
        // here.
        if (account.Type is not (AccountType.Revenue or AccountType.Expense))
        {
            throw new DomainException($"الموازنة على حسابات الإيرادات والمصروفات؛ والحساب «{account.Code}» ليس منها.");
        }
        if (!account.IsPostable)
        {
            throw new DomainException($"الحساب «{account.Code}» تجميعي ولا يقبل موازنة؛ ضعها على حساباته.");
        }
        // Month is a plain 1 to 12 number: 0 or 13 throw, 1 and 12 pass.
        if (line.Month is < 1 or > 12)
        {
            throw new DomainException($"شهر الموازنة بين واحد واثني عشر: {line.Month}.");
        }
        if (line.Year is < 1900 or > 2999)
        {
            throw new DomainException($"سنة الموازنة غير معقولة: {line.Year}.");
        }
        // Zero is accepted; only a negative amount is refused.
        if (line.Amount < 0)
        {
            throw new DomainException("مبلغ الموازنة لا يكون سالبًا.");
        }
        // The stored line uses the code as the chart holds it, not the trimmed text the caller
        // typed.
        BudgetLine stored = line with { AccountCode = account.Code };
        _budget.Put(stored);
        // The amount is logged with the invariant culture, so 1500.5 is written as "1500.5"
        // whatever the machine's locale.
        _log.Record(stamp, "Card.Updated", "Budget", $"{account.Code}/{line.Year}/{line.Month}",
            line.Amount.ToString(CultureInfo.InvariantCulture));
        return stored;
    }

    /// <summary>
    /// True when any ledger entry has a line on this account, matched without regard to case;
    /// SaveAccount uses it to lock type and postability.
    /// </summary>
    private bool AccountUsed(string code) => _ledger.Entries.Any(e =>
        e.Lines.Any(l => string.Equals(l.AccountCode, code, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Null becomes "", then the code is trimmed: "" throws as missing, "11 01" throws for its
    /// inner space, " 1101 " returns "1101".
    /// </summary>
    private static string RequireCode(string? code, string what)
    {
        string c = (code ?? "").Trim();
        if (c.Length == 0)
        {
            throw new DomainException($"كود {what} مطلوب.");
        }
        if (c.Any(char.IsWhiteSpace))
        {
            throw new DomainException($"كود {what} بلا مسافات: «{c}».");
        }
        return c;
    }

    /// <summary>
    /// Blank input returns "" so the Save method can generate a code later; anything else must pass
    /// RequireCode.
    /// </summary>
    private static string OptionalCode(string? code, string what) =>
        Clean(code) is null ? "" : RequireCode(code, what);

    /// <summary>الكود التالي تحت أب الحساب.</summary>
    public string NextAccountCode(string? parentCode, bool isPostable) =>
        CardCodes.NextAccount(_chart, Clean(parentCode), isPostable);

    /// <summary>الكود التالي للطرف بحسب أدواره.</summary>
    public string NextPartyCode(PartyRoles roles) =>
        CardCodes.Next(CardCodes.PartyPrefix(roles), _parties.All.Select(p => p.Code), 4);

    /// <summary>
    /// Each generator hands CardCodes.Next a prefix, the ids already in the registry and a width;
    /// locations use prefix WH with width 2, the others width 4.
    /// </summary>
    public string NextItemCode(StockItemKind kind) =>
        CardCodes.Next(CardCodes.ItemPrefix(kind), _inventory.Items.Select(i => i.Id), 4);

    public string NextLocationCode() =>
        CardCodes.Next("WH", _inventory.Locations.Select(l => l.Id), 2);

    public string NextBookCode() => CardCodes.Next("BK", _catalog.Books.Select(b => b.Id), 4);
    public string NextEditionCode() => CardCodes.Next("ED", _catalog.Editions.Select(e => e.Id), 4);
    public string NextContractCode() => CardCodes.Next("CON", _catalog.Contracts.Select(c => c.Id), 4);

    /// <summary>
    /// Unlike codes, names may contain inner spaces; only an all-blank name is rejected, and the
    /// result is trimmed.
    /// </summary>
    private static string RequireName(string? name, string what)
    {
        string n = (name ?? "").Trim();
        if (n.Length == 0)
        {
            throw new DomainException($"اسم {what} مطلوب.");
        }
        return n;
    }

    /// <summary>
    /// Null, empty and whitespace-only all become null, so optional fields are stored as null
    /// rather than as blank text.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// يحفظ بطاقة حساب. النوع يؤخذ من أب الحساب؛ حساب جذري لا أب له يحدَّد نوعه صراحةً،
    /// فإن لم يُحدَّد لم يُنشأ حساب معلّق النوع.
    /// لا يتغيّر نوع حساب عليه قيود، ولا يصير تجميعيًا.
    /// </summary>
    public Account SaveAccount(string? code, string name, string? parentCode, bool isPostable,
        AccountType? rootType = null, string? englishName = null)
    {
        var stamp = _audit.Stamp();
        // The parent is cleaned first because NextAccountCode needs it to place a generated code
        // under that parent.
        parentCode = Clean(parentCode);
        code = Clean(code) is null ? NextAccountCode(parentCode, isPostable) : RequireCode(code, "الحساب");
        name = RequireName(name, "الحساب");

        AccountType type;
        // A root account must name its type; rootType is ignored whenever a parent is given, since
        // the type then comes from the parent.
        if (parentCode is null)
        {
            if (rootType is null)
            {
                throw new DomainException("الحساب بلا أب حساب جذري، ويُحدَّد نوعه صراحةً.");
            }
            type = rootType.Value;
        }
        else
        {
            if (string.Equals(parentCode, code, StringComparison.OrdinalIgnoreCase))
            {
                throw new DomainException("الحساب لا يكون أبًا لنفسه.");
            }
            Account parent = _chart.Get(parentCode);
            // Only summary accounts may have children; a postable parent is refused.
            if (parent.IsPostable)
            {
                throw new DomainException($"الحساب {parent.Code} يقبل الترحيل فلا يكون أبًا؛ الأب حساب تجميعي.");
            }
            // Walks from the parent up to the root; if the account being saved is any ancestor's
            // parent, saving it would close a loop. Example: with 1 → 11 → 111, saving 1 under 111
            // starts at 111 (parent 11), moves to 11 (parent 1 equals the code) and throws.
            Account walk = parent;
            while (walk.ParentCode is not null)
            {
                if (string.Equals(walk.ParentCode, code, StringComparison.OrdinalIgnoreCase))
                {
                    throw new DomainException("لا يكون الحساب أبًا لأحد أجداده.");
                }
                walk = _chart.Get(walk.ParentCode);
            }
            type = parent.Type;
        }

        // Both lookups run against the chart before the new card is put, so they describe the
        // account as it stands now.
        Account? existing = _chart.Find(code);
        bool hadChildren = _chart.All.Any(a => string.Equals(a.ParentCode, code, StringComparison.OrdinalIgnoreCase));
        // The type and postable checks apply only to an existing card with entries against it. A
        // new code or an unused card may turn into a summary account freely, and may change type
        // unless it has children.
        if (existing is not null && AccountUsed(code))
        {
            if (existing.Type != type)
            {
                throw new DomainException($"الحساب {code} عليه قيود؛ لا يتغيّر نوعه.");
            }
            if (existing.IsPostable && !isPostable)
            {
                throw new DomainException($"الحساب {code} عليه قيود؛ لا يصير تجميعيًا.");
            }
        }
        // This holds for new and unused accounts too: an account with children stays a summary
        // account whether or not it has entries.
        if (isPostable && hadChildren)
        {
            throw new DomainException($"الحساب {code} تحته حسابات؛ يبقى تجميعيًا.");
        }
        // Children took their type from this card when they were saved, so a type change is
        // blocked once any child exists, even without entries.
        if (existing is not null && hadChildren && existing.Type != type)
        {
            throw new DomainException($"الحساب {code} تحته حسابات؛ لا يتغيّر نوعه.");
        }

        var account = new Account(code, name, type, isPostable, parentCode, Clean(englishName));
        // Re-saving an unchanged card returns the stored one and writes no audit record.
        if (existing == account)
        {
            return existing!;
        }
        _chart.Put(account);
        _log.Record(stamp, existing is null ? "Card.Created" : "Card.Updated", "Account", code, name);
        return account;
    }

    /// <summary>من أين وصل الحساب: قيود سارية وقيود بُدّلت، وحسابات أبناء، وأدوار، وموازنة، وأجهزة بيع.</summary>
    public IReadOnlyList<AccountUse> UsesOf(string code)
    {
        // Only non-zero counts are added, so an empty list means the account is unused;
        // DeleteAccount relies on that.
        var uses = new List<AccountUse>();
        void Add(AccountUseKind kind, int n)
        {
            if (n > 0)
            {
                uses.Add(new AccountUse(kind, n));
            }
        }
        int posted = _ledger.All.Sum(e => e.Lines.Count(l =>
            string.Equals(l.AccountCode, code, StringComparison.OrdinalIgnoreCase)));
        // The fallback runs only when no live line exists: 3 live lines and 2 revised lines report
        // 3; 0 live lines, 2 revised lines and 1 request line report 3. A request with null lines
        // counts 0, and a missing request book also counts 0.
        if (posted == 0)
        {
            // القيود المبدّلة بطاقاتها نسخة قديمة من السجل؛ الحساب عليها مستعمل كما عليها.
            posted = _ledger.Revisions.Sum(r => r.PreviousLines.Count(l =>
                string.Equals(l.AccountCode, code, StringComparison.OrdinalIgnoreCase)))
                + (_requests?.All.Sum(r => r.Lines?.Count(l =>
                    string.Equals(l.AccountCode, code, StringComparison.OrdinalIgnoreCase)) ?? 0) ?? 0);
        }
        Add(AccountUseKind.JournalLines, posted);
        Add(AccountUseKind.Children, _chart.All.Count(a =>
            string.Equals(a.ParentCode, code, StringComparison.OrdinalIgnoreCase)));
        Add(AccountUseKind.Roles, _mapping?.All.Count(m =>
            string.Equals(m.Value, code, StringComparison.OrdinalIgnoreCase)) ?? 0);
        Add(AccountUseKind.Budget, _budget.All.Count(b => string.Equals(b.AccountCode, code, StringComparison.OrdinalIgnoreCase)));
        // A device whose treasury and card accounts are both this code is counted once, not twice.
        Add(AccountUseKind.PointOfSale, _pos?.Devices.Count(d =>
            string.Equals(d.TreasuryAccount, code, StringComparison.OrdinalIgnoreCase)
            || string.Equals(d.CardAccount, code, StringComparison.OrdinalIgnoreCase)) ?? 0);
        return uses;
    }

    /// <summary>حذف الحساب. لا يُحذف حساب له قيود أو له أبناء أو مربوط بدور أو موازنة أو جهاز بيع؛ ما عداه يُحذف.</summary>
    public void DeleteAccount(string code)
    {
        // The role map is required first, since without it UsesOf would count role links as zero
        // and a mapped account could be removed.
        if (_mapping is null)
        {
            throw new InvalidOperationException("حذف الحساب يحتاج خريطة الأدوار في خدمة البطاقات.");
        }
        var stamp = _audit.Stamp();
        Account account = _chart.Get(RequireCode(code, "الحساب"));
        // Any use at all blocks the delete: entries, revised entries, requests, children, roles,
        // budget lines or devices.
        if (UsesOf(account.Code).Count > 0)
        {
            throw new DomainException($"الحساب {account.Code} مستعمل فلا يُحذف: عليه قيود أو تحته حسابات أو مربوط بدور أو موازنة أو جهاز بيع.");
        }
        _chart.Remove(account.Code);
        _log.Record(stamp, "Card.Deleted", "Account", account.Code, account.Name);
    }

    /// <summary>يتحقق من بطاقة الطرف قبل القبول: اسم مطلوب، كود بلا مسافات، دور واحد على الأقل، بريد صالح.</summary>
    public Party CheckParty(Party p)
    {
        // A blank code passes as "", so a new party can be checked before SaveParty gives it a
        // code.
        string code = OptionalCode(p.Code, "الطرف");
        string name = RequireName(p.Name, "الطرف");
        // Only bits inside PartyRoles.All count; a value holding only bits outside All masks to
        // zero and throws, and such bits are dropped from the returned card.
        if ((p.Roles & (PartyRoles.All)) == 0)
        {
            throw new DomainException("للطرف دور واحد على الأقل: عميل أو مورد أو موزع أو مؤلف أو مطبعة.");
        }
        string? email = Clean(p.Email);
        // The email test is minimal: "a@b" passes, while "@b", "ab@" and text with no @ fail.
        if (email is not null && (!email.Contains('@') || email.StartsWith('@') || email.EndsWith('@')))
        {
            throw new DomainException($"البريد الإلكتروني غير صالح: «{email}».");
        }
        // Returns a normalized copy and stores nothing; SaveParty stores it.
        return p with
        {
            Code = code,
            Name = name,
            Roles = p.Roles & PartyRoles.All,
            Email = email,
            TaxNumber = Clean(p.TaxNumber),
            Phone = Clean(p.Phone),
            Address = Clean(p.Address),
            EnglishName = Clean(p.EnglishName),
        };
    }

    /// <summary>يحفظ بطاقة طرف، ويولّد كودها إن خلا.</summary>
    public Party SaveParty(Party p)
    {
        var stamp = _audit.Stamp();
        Party party = CheckParty(p);
        // The generated code's prefix follows the roles left after masking in CheckParty.
        if (party.Code.Length == 0)
        {
            party = party with { Code = NextPartyCode(party.Roles) };
        }
        string code = party.Code;
        string name = party.Name;
        Party? existing = _parties.Find(code);
        if (existing == party)
        {
            return existing;
        }
        _parties.Put(party);
        _log.Record(stamp, existing is null ? "Card.Created" : "Card.Updated", "Party", code, name);
        return party;
    }

    /// <summary>
    /// يتحقق من بطاقة الصنف قبل القبول: اسم، سعر لا سالب، نوع لا يتغيّر وعليه حركات، وردمك / باركود سليم وفريد.
    /// </summary>
    public StockItem CheckItem(StockItem i)
    {
        string code = OptionalCode(i.Id, "الصنف");
        string name = RequireName(i.Name, "الصنف");
        // Only a negative price is refused; zero passes.
        if (i.SalePrice is < 0)
        {
            throw new DomainException("سعر البيع لا يكون سالبًا.");
        }
        // A new item with a blank code has no stored card and no moves, so the locks below do not
        // apply to it.
        StockItem? existing = code.Length == 0 ? null : _inventory.FindItem(code);
        bool moved = existing is not null && _inventory.Moves.Any(m =>
            string.Equals(m.ItemId, code, StringComparison.OrdinalIgnoreCase));
        // Once any stock move references the item, its kind is fixed.
        if (moved && existing!.Kind != i.Kind)
        {
            throw new DomainException($"الصنف {code} عليه حركات؛ لا يتغيّر نوعه.");
        }
        // الردمك مع الكتاب والباركود مع البضاعة (DE-013)؛ الخامة بلا أيهما.
        string? isbn = Barcodes.Normalize(i.Isbn);
        if (isbn is not null && i.Kind == StockItemKind.RawMaterial)
        {
            throw new DomainException("الخامة بلا ردمك ولا باركود.");
        }
        // A moved item keeps its code, with one exception: a moved item with no code may gain one.
        // Stored null with new "X" passes because both clauses of the second test are false;
        // stored "X" with new null throws.
        if (moved && !string.Equals(isbn, Barcodes.TryNormalize(existing!.Isbn) ?? existing.Isbn, StringComparison.Ordinal)
            && (existing.Isbn is not null || isbn is null))
        {
            throw new DomainException($"الصنف {code} عليه حركات؛ ردمكه / باركوده لا يتغيّر.");
        }
        if (isbn is not null)
        {
            // The item's own card is excluded by code; a new item has code "" and is compared with
            // every item.
            StockItem? other = _inventory.Items.FirstOrDefault(x =>
                !string.Equals(x.Id, code, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Barcodes.TryNormalize(x.Isbn) ?? x.Isbn, isbn, StringComparison.Ordinal));
            if (other is not null)
            {
                throw new DomainException($"الردمك / الباركود {isbn} مستعمل للصنف {other.Id} «{other.Name}»؛ لا يتكرر بين صنفين.");
            }
        }
        return i with
        {
            Id = code,
            Name = name,
            Unit = Clean(i.Unit),
            Isbn = isbn,
            EditionId = Clean(i.EditionId),
            EnglishName = Clean(i.EnglishName),
        };
    }

    /// <summary>يحفظ صنفًا. رقم الصنف وردمكه يُقتفيان في الطباعة، فلا يتبدلان وعليه حركات (DE-013).</summary>
    public StockItem SaveItem(StockItem i)
    {
        var stamp = _audit.Stamp();
        StockItem item = CheckItem(i);
        if (item.Id.Length == 0)
        {
            // The kind picks the prefix of the generated item code.
            item = item with { Id = NextItemCode(item.Kind) };
        }
        string code = item.Id;
        string name = item.Name;
        StockItem? existing = _inventory.FindItem(code);
        // An unchanged item returns here, before the edition sync below, so nothing is written.
        if (existing == item)
        {
            return existing;
        }
        _inventory.PutItem(item);
        // الطبعة بردمك صنفها: كتاب واحد لا يطبع ردمكين باختلاف (DE-016).
        foreach (Edition e in _catalog.Editions.Where(x =>
            string.Equals(x.StockItemId, code, StringComparison.OrdinalIgnoreCase) && x.Isbn != (item.Isbn ?? "")).ToList())
        {
            _catalog.Put(e with { Isbn = item.Isbn ?? "" });
        }
        _log.Record(stamp, existing is null ? "Card.Created" : "Card.Updated", "Item", code, name);
        return item;
    }

    /// <summary>يحفظ موقعًا مخزنيًا. نوع الموقع بما فيه موزّع الأمانة لا يتغيّر وعليه حركات (DE-008).</summary>
    public StockLocation SaveLocation(StockLocation l)
    {
        var stamp = _audit.Stamp();
        string id = Clean(l.Id) is null ? NextLocationCode() : RequireCode(l.Id, "الموقع المخزني");
        string name = RequireName(l.Name, "الموقع المخزني");
        string? partner = Clean(l.PartnerId);
        // A consignment location must name a registered party with the Distributor role; any other
        // kind must name no partner.
        if (l.Kind == LocationKind.Consignment)
        {
            if (partner is null)
            {
                throw new DomainException("موقع الأمانة لا بد له من موزّع مسجَّل.");
            }
            Party distributor = _parties.Find(partner) ?? throw new DomainException($"موزّع غير معرّف: {partner}");
            if (!distributor.Roles.HasFlag(PartyRoles.Distributor))
            {
                throw new DomainException($"الطرف {distributor.Code} ليس بدور موزّع.");
            }
        }
        else if (partner is not null)
        {
            throw new DomainException("المخزن المملوك للدار لا موزّع له.");
        }
        StockLocation? existing = _inventory.FindLocation(id);
        // Partners are compared with null treated as "" and without regard to case, so only a real
        // change of kind or partner reaches the move check.
        if (existing is not null && (existing.Kind != l.Kind
            || !string.Equals(existing.PartnerId ?? "", partner ?? "", StringComparison.OrdinalIgnoreCase)))
        {
            // The lock applies only when some stock move names this location; a location with no
            // moves may change freely.
            if (_inventory.Moves.Any(m => string.Equals(m.LocationId, id, StringComparison.OrdinalIgnoreCase)))
            {
                throw new DomainException($"الموقع {id} عليه حركات؛ لا يتغيّر نوعه ولا موزّعه.");
            }
        }
        StockLocation location = l with { Id = id, Name = name, PartnerId = partner, EnglishName = Clean(l.EnglishName) };
        if (existing == location)
        {
            return existing;
        }
        _inventory.PutLocation(location);
        _log.Record(stamp, existing is null ? "Card.Created" : "Card.Updated", "Location", id, name);
        return location;
    }

    /// <summary>يحفظ كتابًا: مؤلفه بدور مؤلف، ولا يُوقف كتاب له طبعة عليها حركات (DE-016).</summary>
    public Book SaveBook(Book b)
    {
        var stamp = _audit.Stamp();
        string id = Clean(b.Id) is null ? NextBookCode() : RequireCode(b.Id, "الكتاب");
        string title = RequireName(b.Title, "الكتاب");
        // The author is optional; when given it must be a registered party with the Author role.
        string? author = Clean(b.AuthorPartyCode);
        if (author is not null)
        {
            Party a = _parties.Find(author) ?? throw new DomainException($"مؤلف غير معرّف: {author}");
            if (!a.Roles.HasFlag(PartyRoles.Author))
            {
                throw new DomainException($"الطرف {a.Code} ليس بدور مؤلف.");
            }
        }
        Book? existing = _catalog.FindBook(id);
        // Only the active-to-inactive step is checked; editing an inactive book or reactivating
        // one passes. The block applies when any edition's stock item has a move.
        if (existing is not null && existing.IsActive && !b.IsActive
            && _catalog.EditionsOf(id).Any(e => _inventory.Moves.Any(m =>
                string.Equals(m.ItemId, e.StockItemId, StringComparison.OrdinalIgnoreCase))))
        {
            throw new DomainException($"الكتاب {id} له طبعة عليها حركات مخزنية؛ لا يُوقف.");
        }
        Book book = b with
        {
            Id = id,
            Title = title,
            AuthorPartyCode = author,
            OriginalLanguage = Clean(b.OriginalLanguage),
            Notes = Clean(b.Notes),
            EnglishName = Clean(b.EnglishName),
        };
        if (existing == book)
        {
            return existing;
        }
        _catalog.Put(book);
        _log.Record(stamp, existing is null ? "Card.Created" : "Card.Updated", "Book", id, title);
        return book;
    }

    /// <summary>
    /// يحفظ طبعة: الكتاب لا يتركها يتيمة، والصنف المخزني للكتاب الواحد لا لكتاب آخر، وردمك الطباعة
    /// هو ردمك صنفها فلا يُطبع ردمكان مختلفان، وعدد النسخ موجب (DE-016).
    /// </summary>
    public Edition SaveEdition(Edition e)
    {
        var stamp = _audit.Stamp();
        string id = Clean(e.Id) is null ? NextEditionCode() : RequireCode(e.Id, "الطبعة");
        string name = RequireName(e.Name, "الطبعة");
        // An edition needs an existing book and an existing stock item whose kind allows
        // printings.
        string bookId = RequireCode(e.BookId, "الكتاب");
        Book book = _catalog.FindBook(bookId) ?? throw new DomainException($"كتاب غير معرّف: {bookId}");
        string itemId = RequireCode(e.StockItemId, "الصنف المخزني");
        StockItem item = _inventory.FindItem(itemId) ?? throw new DomainException($"صنف غير معرّف: {itemId}");
        if (!StockItemKinds.HasPrintings(item.Kind))
        {
            throw new DomainException($"الصنف {itemId} لا طبعات له؛ الطبعات للكتاب والوسيلة التعليمية.");
        }
        // One stock item belongs to one book. Example: ED0001 ties item X to book B1; saving
        // ED0002 on X under B2 throws, while under B1 it passes.
        if (_catalog.Editions.Any(x => !string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.StockItemId, itemId, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(x.BookId, bookId, StringComparison.OrdinalIgnoreCase)))
        {
            throw new DomainException($"الصنف {itemId} لكتاب آخر؛ طبعات الكتاب كلها على صنفه.");
        }
        if (e.PrintRun <= 0)
        {
            throw new DomainException("عدد نسخ الطبعة موجب.");
        }
        Edition? existing = _catalog.FindEdition(id);
        // An edition may move to another stock item only while the old item has no moves.
        if (existing is not null && !string.Equals(existing.StockItemId, itemId, StringComparison.OrdinalIgnoreCase)
            && _inventory.Moves.Any(m => string.Equals(m.ItemId, existing.StockItemId, StringComparison.OrdinalIgnoreCase)))
        {
            throw new DomainException($"الطبعة {id} عليها حركات مخزنية؛ لا يتغيّر صنفها.");
        }
        // The caller's ISBN is discarded; the edition always takes the item's ISBN, or "" when the
        // item has none.
        Edition edition = e with
        {
            Id = id,
            BookId = book.Id,
            Name = name,
            Isbn = item.Isbn ?? "",
            StockItemId = itemId,
            EnglishName = Clean(e.EnglishName),
        };
        if (existing == edition)
        {
            return existing;
        }
        _catalog.Put(edition);
        _log.Record(stamp, existing is null ? "Card.Created" : "Card.Updated", "Edition", id, name);
        return edition;
    }

    /// <summary>
    /// يحفظ الصنف ويضمن له بطاقة كتاب بالاسم نفسه، مع مؤلفه ولغته وملاحظاته (DE-016).
    /// </summary>
    public StockItem SaveTitle(StockItem item, string? authorCode, string? language, string? notes = null)
    {
        // The kind is checked before SaveItem, so a wrong kind stores nothing.
        if (!StockItemKinds.HasPrintings(item.Kind))
        {
            throw new DomainException("بطاقة الكتاب للكتاب والوسيلة التعليمية.");
        }
        StockItem saved = SaveItem(item);
        // An item without a book gets a book whose id is the item's own id, which BookOf then
        // finds directly.
        string bookId = BookOf(saved.Id)?.Id ?? saved.Id;
        // Title, active flag and English name come from the saved item. If SaveBook throws, for
        // example on an unknown author, the item saved above stays saved.
        SaveBook(new Book(bookId, saved.Name, Clean(authorCode), Clean(language), Clean(notes), saved.IsActive, saved.EnglishName));
        return saved;
    }

    /// <summary>
    /// Names for ordinals 1 to 10; other ordinals fall back to a digit form in PrintingName.
    /// </summary>
    private static readonly string[] PrintingNames =
        ["الطبعة الأولى", "الطبعة الثانية", "الطبعة الثالثة", "الطبعة الرابعة", "الطبعة الخامسة",
         "الطبعة السادسة", "الطبعة السابعة", "الطبعة الثامنة", "الطبعة التاسعة", "الطبعة العاشرة"];

    private static readonly string[] BatchNames =
        ["الدفعة الأولى", "الدفعة الثانية", "الدفعة الثالثة", "الدفعة الرابعة", "الدفعة الخامسة",
         "الدفعة السادسة", "الدفعة السابعة", "الدفعة الثامنة", "الدفعة التاسعة", "الدفعة العاشرة"];

    /// <summary>اسم الطبعة بتسلسلها في الترتيب؛ متى طُبع الكتاب مجددًا كانت الثانية (DE-031).</summary>
    public static string PrintingName(int ordinal)
    {
        // Ordinal 3 reads index 2, the third name; ordinal 11 or 0 falls through to the prefix
        // followed by invariant digits, such as "11".
        return ordinal >= 1 && ordinal <= PrintingNames.Length
            ? PrintingNames[ordinal - 1]
            : $"الطبعة {ordinal.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>اسم الدفعة بتسلسلها في الترتيب. الوسيلة التعليمية دفعةٌ لا طبعةٌ (DE-031).</summary>
    public static string BatchName(int ordinal)
    {
        // Same rule as PrintingName, using the batch names used for educational aids.
        return ordinal >= 1 && ordinal <= BatchNames.Length
            ? BatchNames[ordinal - 1]
            : $"الدفعة {ordinal.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// يُنشئ الطبعة التالية لصنف كتاب قائم: اسمها بتسلسلها في الترتيب والردمك من صنفه، ويُربط
    /// الصنف بها. الصنف بلا بطاقة كتاب لا تُنشأ له طبعة. إنشاؤها إنشاء بطاقة لا تنقل ولا تقيّد (DE-016).
    /// </summary>
    public Edition NewPrinting(string itemId, int printRun)
    {
        // The item must exist and already have a book card, found through BookOf.
        StockItem item = _inventory.FindItem(RequireCode(itemId, "الصنف"))
            ?? throw new DomainException($"صنف غير معرّف: {itemId}");
        Book book = BookOf(item.Id) ?? throw new DomainException($"الصنف {item.Id} بلا بطاقة كتاب؛ يُحفظ كتابًا أولًا.");
        // The ordinal is the number of editions already on the item plus one, so an item with two
        // editions gets the third name, whatever those editions are called.
        int ordinal = _catalog.Editions.Count(e => string.Equals(e.StockItemId, item.Id, StringComparison.OrdinalIgnoreCase)) + 1;
        // The empty id lets SaveEdition generate one, and SaveEdition also checks the print run
        // and takes the ISBN from the item.
        Edition edition = SaveEdition(new Edition("", book.Id,
            item.Kind == StockItemKind.EducationalAid ? BatchName(ordinal) : PrintingName(ordinal),
            item.Isbn ?? "", printRun, item.Id, null));
        if (!string.Equals(item.EditionId, edition.Id, StringComparison.OrdinalIgnoreCase))
        {
            // The item is pointed at the new edition through SaveItem, which also re-syncs edition
            // ISBNs and logs the item update.
            SaveItem(item with { EditionId = edition.Id });
        }
        return edition;
    }

    /// <summary>بطاقة الكتاب لصنف مخزني، بمعرّف الصنف نفسه أو بطبعةٍ منه.</summary>
    public Book? BookOf(string itemId)
    {
        // First tries a book whose id equals the item id, as SaveTitle creates; otherwise it uses
        // the first edition on the item whose book still exists, or null when there is none.
        return _catalog.FindBook(itemId)
            ?? _catalog.Editions.Where(e => string.Equals(e.StockItemId, itemId, StringComparison.OrdinalIgnoreCase))
                .Select(e => _catalog.FindBook(e.BookId)).FirstOrDefault(b => b is not null);
    }

    /// <summary>
    /// Exposes the same catalog instance this service writes to, including one created here when
    /// none was passed in.
    /// </summary>
    public PublishingCatalog Catalog => _catalog;

    /// <summary>طبعات كتاب، مرتبة بمعرّفها لا بترتيب إدخالها (DE-031).</summary>
    public IReadOnlyList<Edition> PrintingsOf(string itemId) =>
        _catalog.Editions.Where(e => string.Equals(e.StockItemId, itemId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Id, StringComparer.Ordinal).ToList();

    /// <summary>يحفظ عقد مؤلف: نسبة أو دفعة واحدة، عامّ أو على كتاب، وعقدٌ ساريٌ لا يتكرر له (DE-016).</summary>
    public AuthorContract SaveContract(AuthorContract c)
    {
        var stamp = _audit.Stamp();
        string id = Clean(c.Id) is null ? NextContractCode() : RequireCode(c.Id, "العقد");
        // A contract always names an existing party with the Author role; the book is optional,
        // and null means a general contract.
        string author = RequireCode(c.AuthorPartyCode, "المؤلف");
        Party party = _parties.Find(author) ?? throw new DomainException($"مؤلف غير معرّف: {author}");
        if (!party.Roles.HasFlag(PartyRoles.Author))
        {
            throw new DomainException($"الطرف {party.Code} ليس بدور مؤلف.");
        }
        string? book = Clean(c.BookId);
        if (book is not null && _catalog.FindBook(book) is null)
        {
            throw new DomainException($"كتاب غير معرّف: {book}");
        }
        switch (c.Kind)
        {
            case AuthorContractKind.Percentage:
                // The rate is a fraction strictly between 0 and 1: 0.10 passes, while 0 and 1
                // throw. A percentage contract carries no lump sum.
                if (c.RoyaltyRate is <= 0m or >= 1m)
                {
                    throw new DomainException("نسبة المؤلف كسر بين صفر وواحد (0.10 تعني عشرة بالمائة).");
                }
                if (c.LumpSum != 0m)
                {
                    throw new DomainException("عقد النسبة لا مبلغ فيه: لا دفعات مقدمة تُسترد من النسبة.");
                }
                break;
            case AuthorContractKind.LumpSum:
                // A lump-sum contract needs a positive amount and a zero rate; any other kind
                // value throws below.
                if (c.LumpSum <= 0m)
                {
                    throw new DomainException("مبلغ الدفعة الواحدة موجب.");
                }
                if (c.RoyaltyRate != 0m)
                {
                    throw new DomainException("عقد الدفعة الواحدة لا نسبة فيه: إما نسبة وإما دفعة.");
                }
                break;
            default:
                throw new DomainException($"نوع عقد غير معروف: {c.Kind}");
        }
        // Only an active contract can clash, and only with another active contract of the same
        // author and the same book. Null books compare as "", so two general contracts clash,
        // while a general contract and a book contract coexist.
        bool clash = c.IsActive && _catalog.Contracts.Any(x => x.IsActive
            && !string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.AuthorPartyCode, author, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.BookId ?? "", book ?? "", StringComparison.OrdinalIgnoreCase));
        if (clash)
        {
            throw new DomainException(book is null
                ? $"للمؤلف {author} عقد عام ساري بالفعل."
                : $"للمؤلف {author} عقد ساري على الكتاب {book}.");
        }
        var contract = c with { Id = id, AuthorPartyCode = author, BookId = book, Notes = Clean(c.Notes) };
        AuthorContract? existing = _catalog.FindContract(id);
        if (existing == contract)
        {
            return existing;
        }
        _catalog.Put(contract);
        // For contracts, the author code is logged in the name field.
        _log.Record(stamp, existing is null ? "Card.Created" : "Card.Updated", "Contract", id, author);
        return contract;
    }

    /// <summary>يحفظ بطاقة الشركة. معرّف الشركة لا يتغيّر بعد حفظها.</summary>
    public CompanyProfile SaveCompany(CompanyProfile p)
    {
        var stamp = _audit.Stamp();
        string code = RequireCode(p.CompanyId, "الشركة");
        CompanyProfile? existing = _company.Profile;
        // Once a profile exists its id is fixed; the comparison ignores case, so only the letter
        // casing of the id may change.
        if (existing is not null && !string.Equals(existing.CompanyId, code, StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException($"معرّف الشركة لا يتغيّر: {existing.CompanyId}.");
        }
        string name = RequireName(p.Name, "الدار");
        string? email = Clean(p.Email);
        if (email is not null && (!email.Contains('@') || email.StartsWith('@') || email.EndsWith('@')))
        {
            throw new DomainException($"البريد الإلكتروني غير صالح: «{email}».");
        }
        string? footer = Clean(p.PrintFooter);
        // التذييل سطر واحد في أسفل الصفحة؛ لو طال لم يتسع له.
        if (footer is not null && footer.Length > 200)
        {
            throw new DomainException("تذييل الطباعة أطول من 200 حرف؛ السطر يُطبع في أسفل الصفحة لا صفحةً ثانية.");
        }
        var profile = p with
        {
            CompanyId = code,
            Name = name,
            LegalName = Clean(p.LegalName),
            TaxNumber = Clean(p.TaxNumber),
            CommercialRegister = Clean(p.CommercialRegister),
            Address = Clean(p.Address),
            Phone = Clean(p.Phone),
            Email = email,
            Website = Clean(p.Website),
            PrintFooter = footer,
            EnglishName = Clean(p.EnglishName),
            Print = CheckedStyle(p.Print),
            Logo = CheckedLogo(p.Logo),
        };
        // The stored profile is the same one read earlier; an equal profile skips the write and
        // the log.
        CompanyProfile? stored = _company.Profile;
        if (stored == profile)
        {
            return stored;
        }
        _company.Put(profile);
        _log.Record(stamp, existing is null ? "Card.Created" : "Card.Updated", "Company", code, name);
        return profile;
    }

    /// <summary>
    /// شكل الطباعة المقبول: قيم من قوائم معروفة لا نصٌّ حرّ، ولون بصيغة #RRGGBB، وأسماء توقيع
    /// محدودة الطول. إن طابق الشكل الافتراضي عُدَّ غيابًا لا شكلًا صريحًا.
    /// </summary>
    private static PrintStyle? CheckedStyle(PrintStyle style)
    {
        if (style is null)
        {
            return null;
        }
        // Each Choice call throws unless the value exactly matches one listed entry; matching is
        // case-sensitive, so "a4" fails where "A4" passes.
        Choice(style.Template, "classic", "modern", "minimal");
        Choice(style.LogoPosition, "right", "center", "left", "none");
        Choice(style.LogoSize, "small", "medium", "large");
        Choice(style.FontSize, "small", "normal", "large");
        Choice(style.Font, PrintStyle.Fonts.ToArray());
        Choice(style.TableLines, "horizontal", "grid", "none");
        Choice(style.DocumentPaper, "A4", "A5");
        Choice(style.VoucherPaper, "A4", "A5");
        Choice(style.Margins, "narrow", "normal", "wide");
        // The color is trimmed and upper-cased first: "#1876f2" is stored as "#1876F2", while
        // "1876F2", "#1876F" and a null color all throw.
        string color = (style.Color ?? "").Trim().ToUpperInvariant();
        if (color.Length != 7 || color[0] != '#' || !color.Skip(1).All(Uri.IsHexDigit))
        {
            throw new DomainException($"لون الطباعة يُكتب بست خانات سداسية بعد #، مثل #1876F2: «{style.Color}».");
        }
        string? headerLine = Clean(style.HeaderLine);
        if (headerLine is not null && headerLine.Length > 80)
        {
            throw new DomainException("السطر الإضافي تحت الترويسة أطول من 80 حرفًا.");
        }
        var stored = style with
        {
            Color = color,
            HeaderLine = headerLine,
            Signature1 = SignatureName(style.Signature1),
            Signature2 = SignatureName(style.Signature2),
            Signature3 = SignatureName(style.Signature3),
        };
        // Returning null for the default lets a profile that never changed its style store no
        // style at all.
        return stored == PrintStyle.Default ? null : stored;
    }

    /// <summary>الشعار صورة PNG أو JPEG مرمّزة بلا بادئة، بحجم يحتمله حقل الإعدادات. فارغه غياب الشعار.</summary>
    private static string? CheckedLogo(string? logo)
    {
        // Blank input means no logo and returns null rather than throwing.
        string? clean = Clean(logo);
        if (clean is null)
        {
            return null;
        }
        byte[] bytes;
        try
        {
            // Plain base64 only; text that does not decode, such as one carrying a data-URI
            // prefix, is reported as an invalid logo.
            bytes = Convert.FromBase64String(clean);
        }
        catch (FormatException)
        {
            throw new DomainException("ملف الشعار غير صالح: يلزم صورة PNG أو JPG.");
        }
        // The leading bytes are compared with the PNG and JPEG file signatures; other formats are
        // refused.
        bool png = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
        bool jpeg = bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        if (!png && !jpeg)
        {
            throw new DomainException("ملف الشعار غير صالح: يلزم صورة PNG أو JPG.");
        }
        // The size limit applies to the decoded bytes, but the method returns the trimmed base64
        // text.
        if (bytes.Length > PrintStyle.MaxLogoBytes)
        {
            throw new DomainException("صورة الشعار أكبر من 400 كيلوبايت؛ صغّرها ثم أعد اختيارها.");
        }
        return clean;
    }

    /// <summary>
    /// A null value matches no listed entry and therefore throws like any unknown value.
    /// </summary>
    internal static void Choice(string value, params string[] allowed)
    {
        if (!allowed.Contains(value))
        {
            throw new DomainException($"قيمة غير معروفة في إعدادات الطباعة: «{value}».");
        }
    }

    /// <summary>
    /// Blank names become null; a name longer than 30 characters after trimming throws, and exactly
    /// 30 passes.
    /// </summary>
    internal static string? SignatureName(string? value)
    {
        string? clean = Clean(value);
        return clean is not null && clean.Length > 30
            ? throw new DomainException($"اسم التوقيع أطول من 30 حرفًا: «{clean}».")
            : clean;
    }
}
