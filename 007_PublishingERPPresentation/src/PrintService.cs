using System.Collections.Generic;
using System.Globalization;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// One column of a printed table: its header, its width, whether it holds numbers, and its kind.
/// </summary>
public sealed record PrintColumn(string Header, float Width, bool Numeric = false, PrintColumnKind Kind = PrintColumnKind.Normal);

/// <summary>
/// The platform-free part of receipt printing: what goes on a receipt and in what order.
/// </summary>
public static class PosPrint
{
    /// <summary>
    /// A test page as lines: company, location, date, device, receipt width and a barcode.
    /// </summary>
    public static PosPrintout Test(ErpSession s, PosSettings settings, PosDevice device)
    {
        var lines = new List<PosPrintLine>
        {
            new(s.Kernel.CompanyName, bold: true, center: true),
            new(Names.Location(s, device.WarehouseId), center: true),
            new("", rule: true),
            new(Texts.Get("Pos.Print.Test"), bold: true, center: true),
            new(Texts.Get("Pos.Print.TestHint"), center: true),
            new(Texts.Get("Pos.Print.Date"), Display.Isolate(s.Clock.UtcNow.ToLocalTime().ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture))),
            new(Texts.Get("Pos.Settings.Device"), Display.Isolate(device.Id)),
            new("", rule: true),
            new(Texts.Format("Pos.Settings.WidthMm", settings.ReceiptWidth), "0.00"),
            new("", rule: true),
            new("TEST-" + device.Id, barcode: true),
        };
        // The width and reading direction travel with the lines, leaving layout to whatever prints
        // them.
        return new PosPrintout(settings.ReceiptWidth, Texts.IsRightToLeft, lines);
    }

    /// <summary>
    /// A sale or a refund as lines. The totals and the tax are worked out with the same
    /// maths as the sale, in the session's currency.
    /// </summary>
    public static PosPrintout Receipt(ErpSession s, PosReceipt r, PosSettings settings, PosDevice device)
    {
        string M(decimal v) => Display.Money(v, s.Currency.Decimals);
        var p = s.Kernel.Profile;
        var lines = new List<PosPrintLine>
        {
            new(s.Kernel.CompanyName, bold: true, center: true),
            new(Names.Location(s, device.WarehouseId), center: true),
        };

        if (!string.IsNullOrWhiteSpace(p.TaxNumber))
            lines.Add(new PosPrintLine(Texts.Format("Pos.Print.TaxNumber", Display.Isolate(p.TaxNumber)), center: true));

        // A receipt without the taxpayer's number is not a tax receipt, so the number
        // sits at the head — isolated, because it reads left to right in Arabic too.
        lines.Add(new PosPrintLine("", rule: true));
        lines.Add(new PosPrintLine(Texts.Get(r.Kind == PosReceiptKind.Sale ? "Pos.Print.Sale" : "Pos.Print.Return"), bold: true, center: true));
        lines.Add(new PosPrintLine(Texts.Get("Pos.Print.Number"), Display.Isolate(r.Number)));
        // Only a refund that names its original receipt prints the reference.
        if (r.ReturnOf is { } original)
            lines.Add(new PosPrintLine(Texts.Get("Pos.Print.ReturnOf"), Display.Isolate(original)));
        // The time is stored in UTC and shown in the till's local time, formatted with the
        // invariant culture so the digits and separators do not change with the interface
        // language.
        lines.Add(new PosPrintLine(Texts.Get("Pos.Print.Date"), Display.Isolate(r.AtUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture))));
        lines.Add(new PosPrintLine(Texts.Get("Pos.Print.Cashier"), r.Cashier));
        if (r.CustomerName is not null)
            lines.Add(new PosPrintLine(Texts.Get("Pos.Print.Customer"), r.CustomerName));

        lines.Add(new PosPrintLine("", rule: true));

        foreach (var receiptLine in r.Lines)
        {
            var stock = s.Kernel.Inventory.FindItem(receiptLine.ItemId);
            // An item no longer found in inventory still prints, under its raw id, so a receipt
            // never fails on a removed item.
            lines.Add(new PosPrintLine(stock is null ? receiptLine.ItemId : Names.Of(stock), M(PosMath.LineNet(receiptLine, s.Currency)), bold: true));

            var detail = Display.AsQuantity(receiptLine.Quantity) + " × " + M(receiptLine.UnitPrice);
            // A zero discount adds nothing to the detail line; only a positive discount is shown.
            if (receiptLine.Discount > 0m)
                detail = Texts.Format("Pos.Print.LineDiscount", detail, M(receiptLine.Discount));
            lines.Add(new PosPrintLine(detail));
        }

        lines.Add(new PosPrintLine("", rule: true));

        // Tax and total take the same lines, settings, default rate and currency as the sale
        // itself, so the printed figures match what the till charged.
        var tax = PosMath.Tax(r.Lines, settings, s.Kernel.Policy.DefaultVatRate, s.Currency);
        var total = PosMath.Total(r.Lines, settings, s.Kernel.Policy.DefaultVatRate, s.Currency);
        // The rate here only labels the tax line; the tax amount comes from PosMath, not from this
        // rate.
        var rate = TaxCategories.RateFor(settings.Tax, s.Kernel.Policy.DefaultVatRate);

        // Net is derived as total minus tax, so net, tax and total always add up exactly on paper
        // even when each is rounded to the currency's decimals; for example a total of 11.50 with
        // tax 1.50 prints a net of 10.00.
        lines.Add(new PosPrintLine(Texts.Get("Pos.Print.Net"), M(total - tax)));
        lines.Add(new PosPrintLine(Texts.Format("Pos.Print.Tax", Display.Percent(rate)), M(tax)));
        lines.Add(new PosPrintLine(Texts.Format("Pos.Print.Total", Display.Isolate(s.Currency.Code)), M(total), bold: true));

        // Cash and card lines appear only when above zero, so a card-only sale prints no cash
        // line; a split payment prints both.
        if (r.Cash > 0m)
            lines.Add(new PosPrintLine(Texts.Get(r.Kind == PosReceiptKind.Sale ? "Pos.Print.Cash" : "Pos.Print.CashRefund"), M(r.Cash)));
        if (r.Card > 0m)
            lines.Add(new PosPrintLine(Texts.Get(r.Kind == PosReceiptKind.Sale ? "Pos.Print.Card" : "Pos.Print.CardRefund"), M(r.Card)));

        lines.Add(new PosPrintLine("", rule: true));
        lines.Add(new PosPrintLine(Texts.Get("Pos.Print.Footer"), center: true));
        // The barcode carries the receipt number itself, so scanning it gives the number printed
        // above.
        lines.Add(new PosPrintLine(r.Number, barcode: true));
        lines.Add(new PosPrintLine(Texts.Get("Pos.Print.Thanks"), center: true));

        return new PosPrintout(settings.ReceiptWidth, Texts.IsRightToLeft, lines);
    }
}
