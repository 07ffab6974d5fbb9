namespace PublishingERP.Application;

// Counting page queries.

public sealed record CountedLine(string ItemId, decimal Sound, decimal Damaged = 0m);

// One row of a count sheet: what the location is supposed to hold (the snapshot quantity at the time the count
// was opened), what has been counted so far (sound + damaged, copies), and the running short.
public sealed record CountLine(string ItemId, decimal Expected, decimal Sound, decimal Damaged)
{
    /// <summary>
    /// Positive when copies are missing, negative when over-counted; for example, expected 10,
    /// sound 7, damaged 1 gives a short of 2.
    /// </summary>
    public decimal Short => Expected - Sound - Damaged;
}
