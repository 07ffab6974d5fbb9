namespace PublishingERP.Application;

/// <summary>One month of a year, whether it is closed, and how many entries it holds.</summary>
public sealed record PeriodRow(int Year, int Month, bool IsClosed, int Entries);
