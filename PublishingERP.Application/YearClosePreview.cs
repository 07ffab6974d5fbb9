using System;

namespace PublishingERP.Application;

/// <summary>
/// What closing a year would do: its revenue and expenses, the number of
/// accounts carrying a balance, the closing date, and whether the year is
/// already closed.
/// </summary>
public sealed record YearClosePreview(
    int Year,
    decimal Revenue,
    decimal Expenses,
    int Accounts,
    DateOnly ClosingDate,
    bool AlreadyClosed)
{
    /// <summary>
    /// Negative when expenses exceed revenue.
    /// </summary>
    public decimal NetProfit => Revenue - Expenses;
}
