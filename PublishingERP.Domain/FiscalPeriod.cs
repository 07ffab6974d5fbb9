/*
 * Holds a monthly fiscal period keyed by year and month, with a closed flag that Close sets and
 * Reopen clears.
 */
namespace PublishingERP.Domain;

/// <summary>
/// فترة مالية شهرية يمكن إقفالها وإعادة فتحها.
/// </summary>
public sealed class FiscalPeriod
{
    public FiscalPeriod(int year, int month)
    {
        Year = year;
        Month = month;
    }

    public int Year { get; }

    public int Month { get; }

    public bool IsClosed { get; private set; }

    public void Close() => IsClosed = true;

    public void Reopen() => IsClosed = false;

    /// <summary>
    /// Pads the month to two digits, so month 3 prints as "03" after the year and slash.
    /// </summary>
    public override string ToString() => $"{Year}/{Month:00}";
}
