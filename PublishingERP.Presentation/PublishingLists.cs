using System;
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// The option lists and lookups the publishing screens share — kept in one place so an edition
/// dropdown reads the same everywhere and a stock item means the same thing to every screen.
/// </summary>
internal static class PublishingLists
{
    /// <summary>Every edition, ordered by code, labelled with its book and the edition's own name.</summary>
    public static IReadOnlyList<Choice<string>> Editions(ErpSession s) =>
        s.Kernel.Catalog.Editions
            .OrderBy(e => e.Id, StringComparer.Ordinal)
            .Select(e => new Choice<string>(e.Id,
                $"{e.Id} — {Names.Book(s, e.BookId)} — {Names.Of(e)}"))
            .ToList();

    /// <summary>
    /// The active stock items whose kind has printings and that are known as a book
    /// (a book stocked as a plain item is not a book the publishing layer knows). Ordered by code.
    /// </summary>
    public static IReadOnlyList<Choice<string>> Books(ErpSession s) =>
        s.Kernel.Inventory.Items
            .Where(i => StockItemKinds.HasPrintings(i.Kind) && i.IsActive
                && s.MasterData.BookOf(i.Id) is not null)
            .OrderBy(i => i.Id, StringComparer.Ordinal)
            .Select(i => new Choice<string>(i.Id, i.Id + " — " + Names.Of(i)))
            .ToList();

    /// <summary>
    /// The books that already have an edition, one entry per stock item pointing at its latest edition.
    /// </summary>
    public static IReadOnlyList<Choice<string>> StockedBooks(ErpSession s) =>
        s.Kernel.Catalog.Editions
            .GroupBy(e => e.StockItemId, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.OrderBy(e => e.Id, StringComparer.Ordinal).Last())
            .Select(e => new Choice<string>(e.Id, e.StockItemId + " — " + Names.Book(s, e.BookId)))
            .ToList();

    /// <summary>Every active party carrying <paramref name="role"/>.</summary>
    public static IReadOnlyList<Choice<string>> Parties(ErpSession s, PartyRoles role) =>
        s.Kernel.Parties.All.Where(p => p.IsActive && p.Roles.HasFlag(role))
            .OrderBy(p => p.Code, StringComparer.Ordinal)
            .Select(p => new Choice<string>(p.Code, p.Code + " — " + Names.Of(p)))
            .ToList();

    /// <summary>Warehouses, excluding the transit bin — goods sit there only while in motion.</summary>
    public static IReadOnlyList<Choice<string>> Warehouses(ErpSession s) =>
        s.Kernel.Inventory.Locations
            .Where(l => l.Kind == LocationKind.Own && !IsTransit(l))
            .OrderBy(l => l.Id, StringComparer.Ordinal)
            .Select(l => new Choice<string>(l.Id, Names.Of(l)))
            .ToList();

    /// <summary>
    /// The transit bin is recognised by this id only, compared case-insensitively.
    /// </summary>
    public static bool IsTransit(StockLocation l) => string.Equals(l.Id, "WH-TRANSIT", StringComparison.OrdinalIgnoreCase);

    /// <summary>Consignment bins, narrowed to one distributor's bins when one is given.</summary>
    public static IReadOnlyList<Choice<string>> ConsignmentLocations(ErpSession s, string? distributor = null) =>
        s.Kernel.Inventory.Locations
            .Where(l => l.Kind == LocationKind.Consignment
                && (distributor is null || l.PartnerId == distributor))
            .OrderBy(l => l.Id, StringComparer.Ordinal)
            .Select(l => new Choice<string>(l.Id, Names.Of(l)))
            .ToList();

    /// <summary>The edition a screen is working with, guarding against an empty picker.</summary>
    public static Edition Edition(ErpSession s, string? editionId)
    {
        // A null id means the picker is empty; this is reported as a missing edition rather than
        // as a failed lookup.
        if (editionId is null)
            throw new DomainException(Texts.Get("Pub.EditionRequired"));
        return s.Kernel.Catalog.GetEdition(editionId);
    }

    /// <summary>An edition's display label, tolerant of the empty picker.</summary>
    public static string EditionName(ErpSession s, string? editionId)
    {
        // Unlike Edition, this never throws: an unknown or null id is shown as it is.
        var e = s.Kernel.Catalog.FindEdition(editionId);
        return e is null ? Display.Isolate(editionId) : Names.Book(s, e.BookId) + " — " + Names.Of(e);
    }

    public static decimal Amount(string text, string errorKey)
    {
        // Only a parseable amount greater than zero passes; anything else raises the error named
        // by errorKey.
        if (!VoucherText.TryAmount(text, out var amount) || amount <= 0m)
            throw new DomainException(Texts.Get(errorKey));
        return amount;
    }
}
