namespace PublishingERP.Application;

/// <summary>Expense-by-category row: aggregate over purchase-invoice lines.</summary>
public sealed record ExpenseCategoryRow(string AccountCode, int Invoices, decimal Amount);

/// <summary>Printer-invoices row.</summary>
public sealed record PrinterInvoiceRow(
    DateOnly Date, string Number, string PrinterCode, string EditionId,
    decimal Quantity, decimal Net, decimal Tax, decimal Total);

/// <summary>Day-summary row by document type.</summary>
public sealed record DaySummaryRow(string TypeCode, int Count, decimal Net, decimal Tax, decimal Total);
