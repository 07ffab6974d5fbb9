using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// إعادة ترتيب دليل الحسابات القديم: تُجمع حسابات التكاليف تحت مجموعتي تكلفة
/// المبيعات وتكاليف التشغيل، وتُنقل بقية الحسابات إلى جذر المصروفات العامة والإدارية.
/// </summary>
public sealed class ChartOperations
{
    /// <summary>الأدوار التشغيلية التي تُنقل حساباتها تحت مجموعة تكاليف التشغيل.</summary>
    private static readonly string[] OperatingRoles =
    [
        "Expense.Editorial",
        "Expense.Royalty",
        "Expense.DistributorCommission",
        "Expense.InventoryLoss"
    ];

    private readonly ChartOfAccounts _chart;
    private readonly AccountMapping _mapping;
    private readonly MasterDataService _masterData;
    private readonly UnitOfWork _transaction;

    public ChartOperations(ChartOfAccounts chart, AccountMapping mapping,
        MasterDataService masterData, UnitOfWork transaction)
    {
        _chart = chart;
        _mapping = mapping;
        _masterData = masterData;
        _transaction = transaction;
    }

    /// <summary>
    /// تخطيط الترتيب كما سيُجرى، دون كتابة شيء. يُرجع <c>null</c> حين لا يكون
    /// الدليل على شكله القديم الذي يعرفه هذا الإجراء.
    /// </summary>
    public ChartArrangementPlan? Plan()
    {
        // Both COGS and the editorial role must be mapped to existing accounts, or the chart is
        // not in the legacy shape this handles.
        var costs = _mapping.IsMapped("COGS")
            ? _chart.Find(_mapping.Resolve("COGS"))
            : null;
        var editorial = _mapping.IsMapped("Expense.Editorial")
            ? _chart.Find(_mapping.Resolve("Expense.Editorial"))
            : null;
        if (costs?.ParentCode is null || editorial is null)
            return null;
        var root = costs.ParentCode;

        var existing = _chart.Find(root);
        // The root must be a top-level, non-postable expense account. Once arranged, COGS sits
        // under a new group, so a second Plan returns null.
        if (existing is null || existing.ParentCode is not null
            || existing.Type != AccountType.Expense || existing.IsPostable)
        {
            return null;
        }
        // Editorial must share the COGS root; otherwise the legacy shape does not hold.
        if (!string.Equals(editorial.ParentCode, root, StringComparison.OrdinalIgnoreCase))
            return null;

        // الحسابات القابلة للترحيل الواقعة تحت الجذر مباشرة هي ما يُنقل.
        var underRoot = _chart.All
            .Where(a => a.IsPostable && string.Equals(a.ParentCode, root, StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        Account? ResolveRole(string role) =>
            _mapping.IsMapped(role) ? _chart.Find(_mapping.Resolve(role)) : null;

        string[] toCost = [costs.Code];
        // Only operating accounts directly under the root move. Distinct keeps two roles mapped to
        // one account from moving it twice.
        List<string> toOperating = OperatingRoles.Select(ResolveRole).OfType<Account>()
            .Select(a => a.Code).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(underRoot.Contains).ToList();

        // Ordinal ordering keeps the admin list the same between Plan and the run.
        var toAdmin = underRoot
            .Except(toCost, StringComparer.OrdinalIgnoreCase)
            .Except(toOperating, StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.Ordinal)
            .ToList();

        // Next adds each chosen code here, so the new groups never take an existing code or each
        // other's code.
        var taken = _chart.All.Select(a => a.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var digits = Enumerable.Range(1, 9).Select(d => d.ToString(CultureInfo.InvariantCulture)).ToList();
        string Next(IEnumerable<string> candidates)
        {
            foreach (var c in candidates)
            {
                if (taken.Add(c)) return c;
            }
            // This is reached only when all nine candidates are already used.
            throw new DomainException("لا كود حرّ لمجموعة جديدة تحت " + root + "؛ رتّب الدليل من بطاقات الحسابات.");
        }

        // أول كود حرّ تحت الجذر لكل مجموعة.
        string Pick<T>(IEnumerable<T> candidates) => Next(candidates.Select(d => root + d.ToString()));
        var costGroup = Pick(digits);
        // This starts at the second digit, so with root "5" and "51" free, costs get "51" and
        // operations try "52" first.
        var operatingGroup = Pick(digits.Skip(1).Concat(digits.Take(1)));
        // جذر المصروفات العامة: أول كود رقمي حرّ بعد الجذر، وإلا كود بصفر تحته.
        var adminRoot = int.TryParse(root, out var number)
            ? Next(Enumerable.Range(number + 1, 9).Select(n => n.ToString(CultureInfo.InvariantCulture)))
            : Pick(digits.Select(d => "0" + d));

        return new ChartArrangementPlan(root, costGroup, operatingGroup, adminRoot, toCost, toOperating, toAdmin);
    }

    /// <summary>ينفّذ الترتيب في إجراء واحد، ويرفض التنفيذ المكرّر أو غير المتوقع.</summary>
    public ChartArrangementPlan ArrangeCostGroups()
        => _transaction.Run(nameof(ArrangeCostGroups), () =>
        {
            // Planning inside the transaction means the moves act on the same chart state that was
            // checked.
            var plan = Plan() ?? throw new DomainException(
                "الدليل مرتّب على المجموعات بالفعل، أو شكله غير الدليل القديم؛ يُرتَّب من بطاقات الحسابات.");

            // The root is renamed but stays top-level, non-postable and expense-typed, and keeps
            // its English name.
            _masterData.SaveAccount(plan.Root, "التكاليف", null, false, AccountType.Expense,
                _chart.Get(plan.Root).EnglishName);
            // All groups are saved before any Move, so every new parent exists when accounts are
            // reassigned.
            _masterData.SaveAccount(plan.CostGroup, "تكلفة المبيعات", plan.Root, false, null, null);
            _masterData.SaveAccount(plan.OperatingGroup, "تكاليف التشغيل", plan.Root, false, null, null);
            _masterData.SaveAccount(plan.AdminRoot, "المصروفات العامة والإدارية", null, false,
                AccountType.Expense, null);

            Move(plan.ToCost, plan.CostGroup);
            Move(plan.ToOperating, plan.OperatingGroup);
            Move(plan.ToAdmin, plan.AdminRoot);

            return plan;
        });

    /// <summary>
    /// يُنسب الحساب إلى تجميعه الجديد. الكود والاسم والاسم الإنجليزي تبقى كما هي.
    /// </summary>
    private void Move(IEnumerable<string> codes, string parent)
    {
        foreach (var code in codes)
        {
            var account = _chart.Get(code);
            // Moved accounts are saved as postable with their code and names unchanged.
            _masterData.SaveAccount(account.Code, account.Name, parent, true, null, account.EnglishName);
        }
    }
}
