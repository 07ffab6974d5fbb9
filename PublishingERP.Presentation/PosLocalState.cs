using System.Text.Json;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>What the till carries between runs — the part that must survive a restart.</summary>
public sealed class PosLocalState
{
    /// <summary>The device this state is for — one till, one state.</summary>
    public string? DeviceId { get; set; }

    /// <summary>The open session, or <c>null</c> when none is open.</summary>
    public PosShift? Shift { get; set; }

    /// <summary>Every receipt rung on this till.</summary>
    public List<PosReceipt> Receipts { get; set; } = new();

    /// <summary>The receipts already reported.</summary>
    public List<string> Synced { get; set; } = new();

    /// <summary>When the till last synchronised.</summary>
    public DateTime? LastSyncUtc { get; set; }

    /// <summary>The next receipt number.</summary>
    public int NextNumber { get; set; } = 1;

    /// <summary>Sales on hold, unrung — a suspended sale is not a receipt.</summary>
    public List<PosHeldSale> HeldSales { get; set; } = new();

    /// <summary>
    /// The older held-sale shape - a <b>list</b> of lines, with no timestamp.
    /// Read only to migrate: <see cref="FromJson"/> always clears it. <c>null</c> when the file
    /// already carries the current shape, so an old file and a current one both load.
    /// </summary>
    public List<List<PosReceiptLine>>? Held { get; set; }

    /// <summary>Serialise for <see cref="IPosStore"/>.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Read back what <see cref="ToJson"/> wrote.</summary>
    /// <remarks>
    /// A file from before held sales carried their time still holds plain lines, so those are
    /// migrated to sales stamped with the last sync time, or the Unix epoch when there was none.
    /// </remarks>
    public static PosLocalState FromJson(string? json)
    {
        // Empty or whitespace text, or JSON that holds only null, gives a fresh state with receipt
        // number 1.
        var state = string.IsNullOrWhiteSpace(json)
            ? new PosLocalState()
            : JsonSerializer.Deserialize<PosLocalState>(json, Json) ?? new PosLocalState();
        // Each old list of lines becomes one held sale stamped with the last sync time, or the
        // Unix epoch when there was none, and it is added after any current-shape held sales.
        if (state.Held is { Count: > 0 } legacy)
            state.HeldSales.AddRange(legacy.Select(
                lines => new PosHeldSale(state.LastSyncUtc ?? DateTime.UnixEpoch, lines)));
        // This is cleared every time, so the old shape is never written back out by ToJson.
        state.Held = null;
        return state;
    }

    /// <summary>
    /// The web defaults: camel-case names, read case-insensitively.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
