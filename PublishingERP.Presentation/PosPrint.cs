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
            new(s.Kernel.CompanyName, Bold: true, Center: true),
            new(Names.Location(s, device.WarehouseId), Center: true),
            new("", Rule: true),
            new(Texts.Get("Pos.Print.Test"), Bold: true, Center: true),
            new(Texts.Get("Pos.Print.TestHint"), Center: true),
            new(Texts.Get("Pos.Print.Date"), Display.Isolate(s.Clock.UtcNow.ToLocalTime().ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture))),
            new(Texts.Get("Pos.Settings.Device"), Display.Isolate(device.Id)),
            new("", Rule: true),
            new(Texts.Format("Pos.Settings.WidthMm", settings.ReceiptWidth), "0.00"),
            new("", Rule: true),
            new("TEST-" + device.Id, Barcode: true),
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
            new(s.Kernel.CompanyName, Bold: true, Center: true),
            new(Names.Location(s, device.WarehouseId), Center: true),
        };

        if (!string.IsNullOrWhiteSpace(p.TaxNumber))
            lines.Add(new PosPrintLine(Texts.Format("Pos.Print.TaxNumber", Display.Isolate(p.TaxNumber)), Center: true));

        // A receipt without the taxpayer's number is not a tax receipt, so the number
        // sits at the head — isolated, because it reads left to right in Arabic too.
        lines.Add(new PosPrintLine("", Rule: true));
        lines.Add(new PosPrintLine(Texts.Get(r.Kind == PosReceiptKind.Sale ? "Pos.Print.Sale" : "Pos.Print.Return"), Bold: true, Center: true));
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

        lines.Add(new PosPrintLine("", Rule: true));

        foreach (var receiptLine in r.Lines)
        {
            var stock = s.Kernel.Inventory.FindItem(receiptLine.ItemId);
            // An item no longer found in inventory still prints, under its raw id, so a receipt
            // never fails on a removed item.
            lines.Add(new PosPrintLine(stock is null ? receiptLine.ItemId : Names.Of(stock), M(PosMath.LineNet(receiptLine, s.Currency)), Bold: true));

            var detail = Display.AsQuantity(receiptLine.Quantity) + " × " + M(receiptLine.UnitPrice);
            // A zero discount adds nothing to the detail line; only a positive discount is shown.
            if (receiptLine.Discount > 0m)
                detail = Texts.Format("Pos.Print.LineDiscount", detail, M(receiptLine.Discount));
            lines.Add(new PosPrintLine(detail));
        }

        lines.Add(new PosPrintLine("", Rule: true));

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
        lines.Add(new PosPrintLine(Texts.Format("Pos.Print.Total", Display.Isolate(s.Currency.Code)), M(total), Bold: true));

        // Cash and card lines appear only when above zero, so a card-only sale prints no cash
        // line; a split payment prints both.
        if (r.Cash > 0m)
            lines.Add(new PosPrintLine(Texts.Get(r.Kind == PosReceiptKind.Sale ? "Pos.Print.Cash" : "Pos.Print.CashRefund"), M(r.Cash)));
        if (r.Card > 0m)
            lines.Add(new PosPrintLine(Texts.Get(r.Kind == PosReceiptKind.Sale ? "Pos.Print.Card" : "Pos.Print.CardRefund"), M(r.Card)));

        lines.Add(new PosPrintLine("", Rule: true));
        lines.Add(new PosPrintLine(Texts.Get("Pos.Print.Footer"), Center: true));
        // The barcode carries the receipt number itself, so scanning it gives the number printed
        // above.
        lines.Add(new PosPrintLine(r.Number, Barcode: true));
        lines.Add(new PosPrintLine(Texts.Get("Pos.Print.Thanks"), Center: true));

        return new PosPrintout(settings.ReceiptWidth, Texts.IsRightToLeft, lines);
    }
}
