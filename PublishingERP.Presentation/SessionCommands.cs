/*
 * Gives the presentation layer one path for sending an operation through a session's gateway. Each
 * Do overload is an extension on ErpSession for a delegate of zero to twelve parameters. It packs
 * the delegate, its arguments as an object array and a closure that calls the delegate directly,
 * and hands all three to Run, which calls Gateway.Execute. What the gateway returns is cast to R
 * for functions and discarded for actions. Separately, Ensure turns a reflected method into its
 * bare name, but only when its Type.Method form appears in the Names set.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace PublishingERP.Presentation;

/// <summary>
/// Runs registered operations through the session's gateway.
/// </summary>
public static class SessionCommands
{
    /// <summary>
    /// What <c>AppShell</c> calls instead of a hand-spelled string
    /// (ADR-079): the name comes from the method itself, and a method
    /// outside the closed registry is refused.
    /// </summary>
    public static string Ensure(System.Reflection.MethodInfo method)
    {
        // The key is the declaring type's simple name plus the method name: a MethodInfo for
        // SalesOperations.Sell gives "SalesOperations.Sell". The namespace and any enclosing type
        // of a nested class are not part of it. When DeclaringType is null the interpolation gives
        // ".Sell", which matches no entry and is refused.
        string operation = $"{method.DeclaringType?.Name}.{method.Name}";
        // Names is built with StringComparer.Ordinal, so the match is exact and case-sensitive;
        // "salesoperations.sell" is refused.
        if (!Names.Contains(operation))
        {
            // Refusal throws rather than returning a fallback, so the caller never receives a name
            // for a method outside the set.
            throw new InvalidOperationException(
                $"{operation} is not a registered command (ADR-079).");
        }

        // Only the bare method name is returned, not the Type.Method key that was checked:
        // "SalesOperations.Sell" yields "Sell". Two registered types with a same-named method
        // would therefore yield the same string.
        return method.Name;
    }

    /// <summary>The single path every operation takes to the session's
    /// gateway, with its arguments and the local call to fall back on.</summary>
    private static object? Run(ErpSession s, Delegate op, object?[] args, Func<object?> local)
        => s.Gateway.Execute(s, op, args, local);

    /// <summary>Run with a result.</summary>
    public static R Do<R>(this ErpSession s, Func<R> operation)
    {
        // The delegate is copied into a local, and that one local is both handed to the gateway
        // and invoked by the fallback closure, so both refer to the same delegate instance.
        Func<R> op = operation;
        // With no arguments the shared empty array is passed. Whatever Execute returns is cast to
        // R: a reference or nullable R accepts null, but null for a non-nullable value type such
        // as int throws NullReferenceException on unboxing, and a value of another type throws
        // InvalidCastException.
        return (R)Run(s, op, Array.Empty<object?>(), () => op())!;
    }

    /// <summary>Run without a result.</summary>
    public static void Do(this ErpSession s, Action operation)
    {
        // Same shape as the function form with no arguments, but there is no result to carry back.
        Action op = operation;
        // The fallback runs the action and returns null to fit Func<object?>, so a local run
        // always yields null. The value Run returns is ignored either way.
        Run(s, op, Array.Empty<object?>(), () => { op(); return null; });
    }

    /// <summary>
    /// From here each pair of overloads adds one parameter, up to twelve. Every pair follows the
    /// pattern of the zero-argument overloads above.
    /// </summary>
    public static R Do<T1, R>(this ErpSession s, Func<T1, R> operation, T1 a1)
    {
        Func<T1, R> op = operation;
        // The args array holds the same values the closure captures, in parameter order: Do(f, 5)
        // sends { 5 } along with f, plus a fallback that calls f(5). A value-type argument is
        // boxed into the array as a separate copy from the one the closure captured.
        return (R)Run(s, op, new object?[] { a1 }, () => op(a1))!;
    }

    /// <summary>
    /// One-argument action: the gateway gets { a1 }, and the fallback calls op(a1) and then returns
    /// null.
    /// </summary>
    public static void Do<T1>(this ErpSession s, Action<T1> operation, T1 a1)
    {
        Action<T1> op = operation;
        Run(s, op, new object?[] { a1 }, () => { op(a1); return null; });
    }

    /// <summary>
    /// Two arguments: Do(f, "A", 3) sends { "A", 3 } with f, and the fallback computes f("A", 3) if
    /// the gateway falls back to it.
    /// </summary>
    public static R Do<T1, T2, R>(this ErpSession s, Func<T1, T2, R> operation, T1 a1, T2 a2)
    {
        Func<T1, T2, R> op = operation;
        return (R)Run(s, op, new object?[] { a1, a2 }, () => op(a1, a2))!;
    }

    public static void Do<T1, T2>(this ErpSession s, Action<T1, T2> operation, T1 a1, T2 a2)
    {
        Action<T1, T2> op = operation;
        Run(s, op, new object?[] { a1, a2 }, () => { op(a1, a2); return null; });
    }

    public static R Do<T1, T2, T3, R>(this ErpSession s, Func<T1, T2, T3, R> operation, T1 a1, T2 a2, T3 a3)
    {
        Func<T1, T2, T3, R> op = operation;
        return (R)Run(s, op, new object?[] { a1, a2, a3 }, () => op(a1, a2, a3))!;
    }

    /// <summary>
    /// Three-argument action; the array length always equals the delegate's parameter count, here
    /// three.
    /// </summary>
    public static void Do<T1, T2, T3>(this ErpSession s, Action<T1, T2, T3> operation, T1 a1, T2 a2, T3 a3)
    {
        Action<T1, T2, T3> op = operation;
        Run(s, op, new object?[] { a1, a2, a3 }, () => { op(a1, a2, a3); return null; });
    }

    public static R Do<T1, T2, T3, T4, R>(this ErpSession s, Func<T1, T2, T3, T4, R> operation, T1 a1, T2 a2, T3 a3, T4 a4)
    {
        Func<T1, T2, T3, T4, R> op = operation;
        return (R)Run(s, op, new object?[] { a1, a2, a3, a4 }, () => op(a1, a2, a3, a4))!;
    }

    public static void Do<T1, T2, T3, T4>(this ErpSession s, Action<T1, T2, T3, T4> operation, T1 a1, T2 a2, T3 a3, T4 a4)
    {
        Action<T1, T2, T3, T4> op = operation;
        Run(s, op, new object?[] { a1, a2, a3, a4 }, () => { op(a1, a2, a3, a4); return null; });
    }

    /// <summary>
    /// Five-argument function; apart from the count, nothing differs from the one-argument form,
    /// including the cast of the gateway's result to R.
    /// </summary>
    public static R Do<T1, T2, T3, T4, T5, R>(this ErpSession s, Func<T1, T2, T3, T4, T5, R> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5)
    {
        Func<T1, T2, T3, T4, T5, R> op = operation;
        return (R)Run(s, op, new object?[] { a1, a2, a3, a4, a5 }, () => op(a1, a2, a3, a4, a5))!;
    }

    public static void Do<T1, T2, T3, T4, T5>(this ErpSession s, Action<T1, T2, T3, T4, T5> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5)
    {
        Action<T1, T2, T3, T4, T5> op = operation;
        Run(s, op, new object?[] { a1, a2, a3, a4, a5 }, () => { op(a1, a2, a3, a4, a5); return null; });
    }

    public static R Do<T1, T2, T3, T4, T5, T6, R>(this ErpSession s, Func<T1, T2, T3, T4, T5, T6, R> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6)
    {
        Func<T1, T2, T3, T4, T5, T6, R> op = operation;
        return (R)Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6 }, () => op(a1, a2, a3, a4, a5, a6))!;
    }

    public static void Do<T1, T2, T3, T4, T5, T6>(this ErpSession s, Action<T1, T2, T3, T4, T5, T6> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6)
    {
        Action<T1, T2, T3, T4, T5, T6> op = operation;
        Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6 }, () => { op(a1, a2, a3, a4, a5, a6); return null; });
    }

    public static R Do<T1, T2, T3, T4, T5, T6, T7, R>(this ErpSession s, Func<T1, T2, T3, T4, T5, T6, T7, R> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7)
    {
        Func<T1, T2, T3, T4, T5, T6, T7, R> op = operation;
        return (R)Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6, a7 }, () => op(a1, a2, a3, a4, a5, a6, a7))!;
    }

    public static void Do<T1, T2, T3, T4, T5, T6, T7>(this ErpSession s, Action<T1, T2, T3, T4, T5, T6, T7> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7)
    {
        Action<T1, T2, T3, T4, T5, T6, T7> op = operation;
        Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6, a7 }, () => { op(a1, a2, a3, a4, a5, a6, a7); return null; });
    }

    /// <summary>
    /// Eight arguments: the array and the closure list a1 to a8 in the same order, so position i in
    /// the array is the delegate's parameter i.
    /// </summary>
    public static R Do<T1, T2, T3, T4, T5, T6, T7, T8, R>(this ErpSession s, Func<T1, T2, T3, T4, T5, T6, T7, T8, R> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7, T8 a8)
    {
        Func<T1, T2, T3, T4, T5, T6, T7, T8, R> op = operation;
        return (R)Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6, a7, a8 }, () => op(a1, a2, a3, a4, a5, a6, a7, a8))!;
    }

    public static void Do<T1, T2, T3, T4, T5, T6, T7, T8>(this ErpSession s, Action<T1, T2, T3, T4, T5, T6, T7, T8> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7, T8 a8)
    {
        Action<T1, T2, T3, T4, T5, T6, T7, T8> op = operation;
        Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6, a7, a8 }, () => { op(a1, a2, a3, a4, a5, a6, a7, a8); return null; });
    }

    public static R Do<T1, T2, T3, T4, T5, T6, T7, T8, T9, R>(this ErpSession s, Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, R> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7, T8 a8, T9 a9)
    {
        Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, R> op = operation;
        return (R)Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6, a7, a8, a9 }, () => op(a1, a2, a3, a4, a5, a6, a7, a8, a9))!;
    }

    public static void Do<T1, T2, T3, T4, T5, T6, T7, T8, T9>(this ErpSession s, Action<T1, T2, T3, T4, T5, T6, T7, T8, T9> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7, T8 a8, T9 a9)
    {
        Action<T1, T2, T3, T4, T5, T6, T7, T8, T9> op = operation;
        Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6, a7, a8, a9 }, () => { op(a1, a2, a3, a4, a5, a6, a7, a8, a9); return null; });
    }

    public static R Do<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, R>(this ErpSession s, Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, R> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7, T8 a8, T9 a9, T10 a10)
    {
        Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, R> op = operation;
        return (R)Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6, a7, a8, a9, a10 }, () => op(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10))!;
    }

    public static void Do<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(this ErpSession s, Action<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7, T8 a8, T9 a9, T10 a10)
    {
        Action<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> op = operation;
        Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6, a7, a8, a9, a10 }, () => { op(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10); return null; });
    }

    public static R Do<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, R>(this ErpSession s, Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, R> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7, T8 a8, T9 a9, T10 a10, T11 a11)
    {
        Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, R> op = operation;
        return (R)Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11 }, () => op(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11))!;
    }

    public static void Do<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>(this ErpSession s, Action<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7, T8 a8, T9 a9, T10 a10, T11 a11)
    {
        Action<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> op = operation;
        Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11 }, () => { op(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11); return null; });
    }

    /// <summary>
    /// Twelve is the largest arity here; an operation with more parameters has no matching overload
    /// and will not compile against Do.
    /// </summary>
    public static R Do<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, R>(this ErpSession s, Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, R> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7, T8 a8, T9 a9, T10 a10, T11 a11, T12 a12)
    {
        Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, R> op = operation;
        return (R)Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12 }, () => op(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12))!;
    }

    public static void Do<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>(this ErpSession s, Action<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> operation, T1 a1, T2 a2, T3 a3, T4 a4, T5 a5, T6 a6, T7 a7, T8 a8, T9 a9, T10 a10, T11 a11, T12 a12)
    {
        Action<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12> op = operation;
        // The last overload: the twelve values reach the gateway in order a1 to a12, and a local
        // run still yields null.
        Run(s, op, new object?[] { a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12 }, () => { op(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12); return null; });
    }

    /// <summary>
    /// The registered operations, each as <c>Type.Method</c>.
    /// </summary>
    public static readonly IReadOnlySet<string> Names = new HashSet<string>(StringComparer.Ordinal)
    {
        "AuthorRightsOperations.AccrueLumpSum",
        "BudgetOperations.SetBudget",
        "BudgetOperations.ClearBudget",
        "CompanySettingsOperations.SetVatRate",
        "ExpenseOperations.Expense",
        "ImportOperations.ImportItems",
        "ImportOperations.ImportParties",
        "MasterDataService.SaveAccount",
        "MasterDataService.DeleteAccount",
        "MasterDataService.SaveParty",
        "MasterDataService.SaveItem",
        "MasterDataService.SaveLocation",
        "MasterDataService.SaveBook",
        "MasterDataService.SaveEdition",
        "MasterDataService.SaveTitle",
        "MasterDataService.SaveContract",
        "MasterDataService.SaveCompany",
        "NumberingOperations.SetPattern",
        "OpeningStockOperations.Post",
        "PublishingOperations.DeliverOnConsignment",
        "PublishingOperations.ReportConsignmentSale",
        "PublishingOperations.ReturnFromConsignment",
        "PublishingOperations.WriteOff",
        "PublishingOperations.AccrueRoyalty",
        "PublishingOperations.BuyPrePublicationService",
        "PublishingOperations.ReceivePrintedBooks",
        "PublishingOperations.ReceivePrinterInvoice",
        "PosOperations.SavePosDevice",
        "PosOperations.SavePosSettings",
        "PosOperations.SyncShift",
        "PosOperations.CloseShift",
        "PosOperations.ReturnReceipt",
        "CoverOperations.SetCover",
        "PeriodOperations.ClosePeriod",
        "PeriodOperations.ReopenPeriod",
        "PeriodOperations.CloseYear",
        "PrintOrderOperations.OrderPrinting",
        "PurchaseOrderOperations.OrderPurchase",
        "PurchaseOperations.Buy",
        "PurchaseOperations.ReturnToSupplier",
        "QuotationOperations.Quote",
        "SalesOperations.Sell",
        "SalesOperations.Return",
        "StocktakeOperations.Save",
        "StocktakeOperations.Approve",
        "StocktakeOperations.Cancel",
        "TransferOperations.Transfer",
        "UserAdministration.Create",
        "UserAdministration.Update",
        "WarehouseOperations.SaveBins",
        "WarehouseOperations.SaveCartons",
        "WarehouseOperations.PrepareIssue",
        "WarehouseOperations.DeliverIssue",
        "WarehouseOperations.CancelIssue",
        "WarehouseOperations.CountReceipt",
        "WarehouseOperations.DispatchTransfer",
        "WarehouseOperations.ReceiveTransfer",
        "WarehouseOperations.InspectReturn",
        "WarehouseOperations.OpenFair",
        "WarehouseOperations.CloseFair",
        "WarehouseOperations.RequestWriteOff",
        "WarehouseOperations.RejectWriteOff",
        "PublishingOperations.PostWriteOffRequest",
        "PublishingOperations.ReceiveCountedPrint",
        "VoucherOperations.Receipt",
        "VoucherOperations.Payment",
        "VoucherOperations.Journal",
        "VoucherOperations.Opening",
        "VoucherOperations.EditEntry",
        "VoucherOperations.CancelEntry",
        "VoucherOperations.RequestEditEntry",
        "VoucherOperations.RequestCancelEntry",
        "VoucherOperations.ApproveEntryRequest",
        "VoucherOperations.RejectEntryRequest",
        "ChartOperations.ArrangeCostGroups",
    };
}
