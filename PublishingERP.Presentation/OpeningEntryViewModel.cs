using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Opening Entry — the same form, committed as the opening balances.</summary>
public sealed class OpeningEntryViewModel : JournalLinesViewModel
{
    public OpeningEntryViewModel(ErpSession session) : base(session)
    {
        // Only reported to the operator; whether a second opening entry is allowed is for the
        // Opening command to decide.
        var existing = session.Vouchers.ActiveOpening();
        Existing = existing is null
            ? Texts.Get("Opening.None")
            : Texts.Format("Opening.Existing", Display.Isolate(existing.Number ?? ""), Display.Isolate(Display.Date(existing.Date)));

        // A default narration; the operator can still change it.
        Description = Texts.Get("Opening.DefaultDescription");
    }

    public string Hint => Texts.Get("Opening.Hint");
    public string Existing { get; }

    protected override (Document, JournalEntry) Commit(JournalVoucher jv)
        => SessionCommands.Do(_s, _s.Vouchers.Opening, jv);
}
