/*
 * Manages point-of-sale devices, settings, shifts and receipts, all held in one shared registry.
 * SyncShift and CloseShift both pass through Sync, which opens the shift if it is new, checks each
 * new receipt with CheckReceipt and then stores it. CloseShift nets the shift's own receipts into
 * one POSI invoice and posts the sale, the stock issue, its cost and any drawer difference before
 * marking the shift closed. ReturnReceipt handles a return once the sale's shift is closed: it
 * builds an SRET document against the shift invoice, puts the stock back and records a return
 * receipt that already carries its document. Settings must be saved before Sync or ReturnReceipt
 * will accept anything.
 */
using System.Globalization;
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// عمليات نقاط البيع: أجهزتها، فتح الوردية ومزامنة إيصالاتها، إقفالها بفاتورته، ومرتجع إيصال بعد
/// إغلاق ورديته. الفاتورة وقيدها وحركة المخزن عبر المحرّكات المشتركة.
/// </summary>
public sealed class PosOperations(
    PointOfSaleRegistry pos, DocumentService documents, InventoryEngine inventory,
    PostingEngine posting, AccountingPolicy policy, SalesOperations sales, Ledger ledger,
    UnitOfWork transaction, AuditContext audit, Currency currency, string companyId, string branchId)
{
    /// <summary>كود مستند فاتورة نقطة البيع في الترقيم وسجل الفواتير.</summary>
    public const string InvoiceType = "POSI";

    /// <summary>أقصى طول لكود الجهاز.</summary>
    public const int MaxDeviceId = 10;

    /// <summary>أقصى طول لاسم الجهاز.</summary>
    public const int MaxName = 60;

    /// <summary>
    /// Gives access to the same registry instance that every operation here reads and writes.
    /// </summary>
    public PointOfSaleRegistry Registry => pos;

    /// <summary>الكود التالي يكمل أعلى جهاز POS+عدد في السجل.</summary>
    public string NextDeviceCode() => "POS" + (
            pos.Devices.Select(d => d.Id).Select(c =>
                    c.StartsWith("POS", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(c[3..], NumberStyles.None, CultureInfo.InvariantCulture,
                        out int n)
                        ? n : 0)
                .DefaultIfEmpty().Max() + 1)
        .ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// تسجيل الجهاز مع التحقق: الكود الفارغ يُعطى الكود التالي من السجل. المخزن مستودع لا أمانة،
    /// وخزينته وحساب بطاقته حسابا خزينة، ومخزن جهاز له ورديات لا يتغيّر.
    /// </summary>
    public PosDevice SavePosDevice(PosDevice device) => transaction.Run(
        "SavePosDevice", () =>
        {
            // A null code becomes empty, and the code is trimmed and upper-cased, so "pos7 " is
            // stored as "POS7".
            string id = (device.Id ?? "").Trim().ToUpperInvariant();
            if (id.Length == 0)
            {
                // NextDeviceCode takes the numeric suffix of every code shaped like "POS" plus
                // digits and counts any other code as 0. It then adds one to the maximum: with
                // POS3, POS12 and MAIN the next code is POS13, and an empty registry gives POS1.
                // NumberStyles.None makes suffixes with signs or spaces, such as "POS-1", count as
                // 0.
                id = NextDeviceCode();
            }
            // The length cap also applies to a generated code, so "POS" followed by eight digits
            // (11 characters) is rejected. Because of the earlier upper-casing, only upper-case
            // ASCII letters and digits can pass.
            if (id.Length == 0 || id.Length > MaxDeviceId ||
                !id.All(ch => char.IsAsciiLetterOrDigit(ch)))
            {
                throw new DomainException($"كود الجهاز حروف لاتينية وأرقام حتى {MaxDeviceId}.");
            }
            // A null name is treated as empty and rejected, just like a blank one.
            string name = (device.Name ?? "").Trim();
            if (name.Length == 0 || name.Length > MaxName)
            {
                throw new DomainException($"اسم الجهاز مطلوب، حتى {MaxName} حرفًا.");
            }
            // A null warehouse id is looked up as an empty string, and an unknown location throws.
            var warehouse = inventory.FindLocation(device.WarehouseId ?? "")
                ?? throw new DomainException("مخزن غير معرّف: " + device.WarehouseId);
            // Only locations of kind Own are accepted, so stock held on consignment by a
            // distributor cannot be a device's selling warehouse.
            if (warehouse.Kind != LocationKind.Own)
            {
                throw new DomainException("الموقع " + warehouse.Id + " أمانة لدى موزع؛ نقطة البيع تبيع من مخزن للدار.");
            }
            string treasury = (device.TreasuryAccount ?? "").Trim();
            if (treasury.Length == 0)
            {
                throw new DomainException("خزينة الجهاز مطلوبة.");
            }
            // The posting engine alone decides which accounts qualify as a treasury.
            if (!posting.IsTreasuryAccount(treasury))
            {
                throw new DomainException("الحساب " + treasury + " لا يصلح خزينة للجهاز؛ الخزينة حساب النقدية أو البنك أو حساب شقيق لهما.");
            }
            // A blank or whitespace card account is stored as null. CheckReceipt and ReturnReceipt
            // then refuse card payments and card refunds on this device.
            string? card = string.IsNullOrWhiteSpace(device.CardAccount)
                ? null : device.CardAccount.Trim();
            if (card != null && !posting.IsTreasuryAccount(card))
            {
                throw new DomainException("الحساب " + card + " لا يصلح لتحصيل البطاقة؛ هو حساب البنك أو حساب شقيق له.");
            }
            var existing = pos.FindDevice(id);
            // The warehouse is locked only when three things hold: the device already exists, the
            // new warehouse differs from the old one (ignoring case), and at least one shift
            // references the device. A device with no shifts can still move.
            if (existing != null && !string.Equals(existing.WarehouseId, warehouse.Id,
                    StringComparison.OrdinalIgnoreCase) &&
                pos.Shifts.Any(s => string.Equals(s.DeviceId, id, StringComparison.OrdinalIgnoreCase)))
            {
                throw new DomainException($"على الجهاز {id} ورديات من المخزن {existing.WarehouseId}؛ مخزنه لا يتغيّر. أضف جهازًا جديدًا للمخزن الآخر.");
            }
            // A new record is built from the normalized values rather than saving the caller's
            // object, and IsActive passes through unchanged.
            var saved = new PosDevice(id, name, warehouse.Id, treasury, card, device.IsActive);
            pos.PutDevice(saved);
            return saved;
        });

    /// <summary>
    /// يحفظ إعداد نقاط البيع بعد التحقق من مقاس الإيصال وحدّ خصم الكاشير وفئة الضريبة.
    /// </summary>
    public PosSettings SavePosSettings(PosSettings settings) => transaction.Run(
        "SavePosSettings", () =>
        {
            // Only the two receipt widths 58 and 80 are accepted.
            if (settings.ReceiptWidth is not (58 or 80))
            {
                throw new DomainException("مقاس الإيصال 58 أو 80 مم.");
            }
            // A null limit is allowed. A set limit must be a percentage from 0 to 100, both ends
            // included.
            if (settings.CashierDiscountLimit is { } limit && (limit < 0 || limit > 100))
            {
                throw new DomainException("حدّ خصم الكاشير نسبة بين صفر ومئة.");
            }
            if (!TaxCategories.All.Contains(settings.Tax))
            {
                throw new DomainException("فئة ضريبة نقطة البيع غير معروفة.");
            }
            pos.PutSettings(settings);
            return settings;
        });

    /// <summary>
    /// يفتح الوردية إن لم تكن مسجّلة ويحفظ إيصالاتها الجديدة في معاملة واحدة. إعادة الإرسال آمنة:
    /// الإيصال المسجّل ببياناته نفسها لا يُحسب مرة أخرى.
    /// </summary>
    /// <returns>عدد الإيصالات الجديدة فعلًا.</returns>
    public int SyncShift(PosShift shift, IReadOnlyList<PosReceipt> receipts) => transaction.Run(
        "SyncShift", () => Sync(shift, receipts).Added);

    /// <summary>
    /// نواة الفتح والحفظ من دون معاملة مستقلة، لأن إغلاق الوردية يغلّفها في معاملته.
    /// </summary>
    /// <returns>الوردية والجهاز والعدد المضاف.</returns>
    private (PosShift Shift, PosDevice Device, int Added) Sync(
        PosShift shift, IReadOnlyList<PosReceipt> receipts)
    {
        // This throw is also what allows CloseShift to dereference pos.Settings without a null
        // check once Sync has returned.
        PosSettings settings = pos.Settings
            ?? throw new DomainException("أكمل إعداد نقاط البيع في رَقيم قبل أول وردية.");
        PosDevice device = pos.FindDevice(shift.DeviceId ?? "")
            ?? throw new DomainException("جهاز نقطة بيع غير معرّف: " + shift.DeviceId);
        // An inactive device is refused both when opening a new shift and when resending receipts
        // to an existing one.
        if (!device.IsActive)
        {
            throw new DomainException("الجهاز " + device.Id + " موقوف.");
        }
        // الجهاز يكتب في مخزنه.
        transaction.AuthorizeLocation("SyncShift", device.WarehouseId);

        // The trimmed id is used for lookup and for creating the shift, while receipts are matched
        // against the stored shift id.
        string id = (shift.Id ?? "").Trim();
        if (id.Length == 0)
        {
            throw new DomainException("الوردية بلا معرّف.");
        }
        // The opening cash must be zero or more and already rounded to the currency's precision.
        // For a two-decimal currency, 100.005 is rejected.
        if (shift.OpeningCash < 0 || currency.Round(shift.OpeningCash) != shift.OpeningCash)
        {
            throw new DomainException("النقدية الافتتاحية مبلغ موجب بدقة العملة.");
        }
        // Times of kind Local or Unspecified are rejected, so every stored shift time is UTC.
        if (shift.OpenedAtUtc.Kind != DateTimeKind.Utc)
        {
            throw new DomainException("وقت فتح الوردية بتوقيت UTC.");
        }
        // One stamp is taken per call, so a new shift and its SyncedAtUtc share the same server
        // time.
        AuditStamp stamp = audit.Stamp();

        PosShift? existing = pos.FindShift(id);
        if (existing == null)
        {
            // وردية واحدة مفتوحة على الجهاز في أي وقت.
            PosShift? open = pos.Shifts.FirstOrDefault(s =>
                !s.IsClosed && string.Equals(s.DeviceId, device.Id, StringComparison.OrdinalIgnoreCase));
            // A device may have at most one open shift, so a new shift id is refused while another
            // shift on the device is still open.
            if (open != null)
            {
                throw new DomainException($"على الجهاز {device.Id} الوردية {open.Id} لم تُغلق؛ لا تُفتح وردية قبل إغلاق السابقة.");
            }
            // The shift record is built from the validated values and the audit time, but it is
            // not stored until the PutShift after the receipt loop.
            existing = new PosShift(id, device.Id, shift.OpenedAtUtc, (shift.OpenedBy ?? "").Trim(),
                shift.OpeningCash, stamp.AtUtc);
            // The cashier is checked on the trimmed OpenedBy value, so a whitespace-only name is
            // refused.
            if (existing.OpenedBy.Length == 0)
            {
                throw new DomainException("الوردية بلا كاشير.");
            }
        }
        else if (!string.Equals(existing.DeviceId, device.Id, StringComparison.OrdinalIgnoreCase))
        {
            // A known shift id sent from another device is rejected, not reassigned.
            throw new DomainException($"الوردية {id} على الجهاز {existing.DeviceId} لا على {device.Id}.");
        }
        else if (existing.OpenedAtUtc != shift.OpenedAtUtc || existing.OpeningCash != shift.OpeningCash)
        {
            // A resend must repeat the recorded opening time and opening cash exactly; OpenedBy is
            // not compared.
            throw new DomainException("بيانات فتح الوردية " + id + " تخالف المسجّل.");
        }

        int added = 0;
        // Receipts are handled in time order, so a sale and its return sent in the same batch
        // work. For example, a sale at 10:00 is added before the check of a return at 10:05 looks
        // it up.
        foreach (PosReceipt incoming in receipts.OrderBy(r => r.AtUtc))
        {
            // A receipt number already on record is skipped without being counted, provided SameAs
            // holds. This check runs before the closed-shift check, so resending only known
            // receipts to a closed shift succeeds.
            PosReceipt? kept = pos.FindReceipt(incoming.Number ?? "");
            if (kept != null)
            {
                if (!kept.SameAs(incoming))
                {
                    throw new DomainException("الإيصال " + incoming.Number + " مسجّل من قبل ببيانات أخرى.");
                }
                continue;
            }
            // Only receipts that are new are refused on a closed shift.
            if (existing.IsClosed)
            {
                throw new DomainException("الوردية " + id + " مغلقة؛ لا يُضاف إليها إيصال.");
            }
            CheckReceipt(incoming, existing, device, settings);
            pos.AddReceipt(incoming);
            added++;
        }

        // A closed shift is left exactly as recorded. An open shift, including a brand-new one, is
        // written here with the fresh sync time.
        if (!existing.IsClosed)
        {
            existing = existing with { SyncedAtUtc = stamp.AtUtc };
            pos.PutShift(existing);
        }
        // The returned shift may already be closed, which CloseShift guards against before calling
        // Sync.
        return (existing, device, added);
    }

    /// <summary>
    /// يرفض الإيصال غير الصالح: رقم ووردية وجهاز ووقت وكاشير ومبالغ بدقة العملة، وسطور كتب بكمية
    /// وسعر موجبين وخصم بين صفر وقيمة السطر، ومدفوع يساوي الإجمالي، وبطاقة على جهاز له حساب بطاقة،
    /// ومرتجع على إيصال بيع من الوردية نفسها لا يتعدّى أصله.
    /// </summary>
    private void CheckReceipt(PosReceipt r, PosShift shift, PosDevice device,
        PosSettings settings)
    {
        // Comparing the trimmed number with the raw one rejects any number with leading or
        // trailing spaces, as well as an empty one.
        string number = (r.Number ?? "").Trim();
        if (number.Length == 0 || number != r.Number)
        {
            throw new DomainException("الإيصال بلا رقم.");
        }
        // Both the shift and the device are matched ignoring case.
        if (!string.Equals(r.ShiftId, shift.Id, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(r.DeviceId, device.Id, StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException("الإيصال " + number + " ليس من الوردية " + shift.Id + " على الجهاز " + device.Id + ".");
        }
        if (r.AtUtc.Kind != DateTimeKind.Utc)
        {
            throw new DomainException("وقت الإيصال " + number + " بتوقيت UTC.");
        }
        // المستند يمنحه الخادم.
        if (r.DocumentId != null)
        {
            throw new DomainException("الإيصال " + number + " يحمل مستندًا؛ المستند يمنحه الخادم.");
        }
        if (string.IsNullOrWhiteSpace(r.Cashier))
        {
            throw new DomainException("الإيصال " + number + " بلا كاشير.");
        }
        // A receipt must have at least one line, so a receipt made only of payments cannot be
        // synced.
        if (r.Lines.Count == 0)
        {
            throw new DomainException("الإيصال " + number + " بلا سطور.");
        }
        // Both payment parts must be zero or more and already rounded to the currency's precision.
        if (r.Cash < 0 || r.Card < 0 || currency.Round(r.Cash) != r.Cash || currency.Round(r.Card) != r.Card)
        {
            throw new DomainException("مبالغ الدفع في الإيصال " + number + " موجبة بدقة العملة.");
        }
        foreach (PosReceiptLine line in r.Lines)
        {
            // Each line must name a known stock item of a goods kind.
            StockItem item = inventory.FindItem(line.ItemId ?? "")
                ?? throw new DomainException("الإيصال " + number + ": صنف غير معرّف: " + line.ItemId);
            // نقطة البيع تبيع الكتب.
            if (!StockItemKinds.IsGoods(item.Kind))
            {
                throw new DomainException("الإيصال " + number + ": " + item.Name + " ليس كتابًا؛ نقطة البيع تبيع الكتب.");
            }
            // الكمية والسعر موجبان، والخصم بدقة العملة بين صفر وقيمة السطر.
            if (line.Quantity <= 0)
            {
                throw new DomainException("الإيصال " + number + ": الكمية موجبة.");
            }
            if (line.UnitPrice <= 0)
            {
                throw new DomainException("الإيصال " + number + ": السعر موجب.");
            }
            // The discount may reach the rounded value of the line but not go past it. For
            // example, 3 copies at 12.50 allow a discount of up to 37.50.
            if (line.Discount < 0 || currency.Round(line.Discount) != line.Discount || line.Discount > currency.Round(line.Quantity * line.UnitPrice))
            {
                throw new DomainException("الإيصال " + number + ": الخصم بين صفر وقيمة السطر، بدقة العملة.");
            }
        }
        // The paid amount must equal the computed total exactly, with no tolerance.
        decimal total = PosMath.Total(r.Lines, settings, policy.DefaultVatRate, currency);
        if (r.Cash + r.Card != total)
        {
            throw new DomainException("الإيصال " + number + ": المدفوع (" + (r.Cash + r.Card) + ") لا يساوي إجماليه (" + total + ").");
        }
        // الجهاز بلا حساب بطاقة لا يقبل البطاقة.
        if (r.Card > 0 && device.CardAccount == null)
        {
            throw new DomainException("الجهاز " + device.Id + " بلا حساب بطاقة؛ اربطه في رَقيم قبل البيع بالبطاقة.");
        }
        // A sale must not point to another receipt; any other kind is handled below as a return.
        if (r.Kind == PosReceiptKind.Sale)
        {
            if (r.ReturnOf != null)
            {
                throw new DomainException("إيصال البيع " + number + " لا يشير إلى إيصال.");
            }
        }
        else
        {
            // The original may be a receipt already on record or one added earlier in the same
            // time-ordered batch.
            PosReceipt original = pos.FindReceipt(r.ReturnOf ?? "")
                ?? throw new DomainException("المرتجع " + number + " على إيصال غير مسجّل: " + r.ReturnOf);
            if (original.Kind != PosReceiptKind.Sale)
            {
                throw new DomainException("المرتجع " + number + " على إيصال بيع، و" + original.Number + " ليس كذلك.");
            }
            // Returns on a receipt from another shift are refused here and go through
            // ReturnReceipt once that shift is closed.
            if (!string.Equals(original.ShiftId, shift.Id, StringComparison.OrdinalIgnoreCase))
            {
                throw new DomainException("الإيصال " + original.Number + " من وردية أخرى؛ مرتجعه بعد إغلاقها على فاتورتها ويحتاج اتصالًا.");
            }
            // Unit prices are passed here, so each returned line must use a price at which that
            // item was sold in the original.
            CheckAgainstOriginal(number, original,
                r.Lines.Select(l => (l.ItemId, l.Quantity, (decimal?) l.UnitPrice)).ToList());
            // لا يُرد بطريقة دفع أكثر مما قُبض بها في الأصل بعد المرتجعات السابقة.
            IEnumerable<PosReceipt> earlier = ReturnsOf(original.Number);
            // Each payment method has its own ceiling. With an original of 50 cash and 30 card and
            // an earlier return of 20 cash, this return can give back at most 30 cash and 30 card.
            // The current receipt is not yet stored, so it is not among the earlier ones.
            if (r.Cash > original.Cash - earlier.Sum(x => x.Cash) ||
                r.Card > original.Card - earlier.Sum(x => x.Card))
            {
                throw new DomainException("المرتجع " + number + " يرد أكثر مما قُبض بطريقة دفعه في الإيصال " + original.Number + ".");
            }
        }
    }

    /// <summary>المرتجعات المسجّلة على إيصال.</summary>
    private IEnumerable<PosReceipt> ReturnsOf(string number) =>
        pos.Receipts.Where(x => x.Kind == PosReceiptKind.Return &&
                                string.Equals(x.ReturnOf, number, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// المرتجع لا يتعدّى الأصل: كل صنف فيه من الإيصال الأصلي، بكمية موجبة، وبسعر بيعه فيه إن حُمل
    /// سعر، ومجموعه مع ما رُدّ من قبل لا يتجاوز ما بيع.
    /// </summary>
    private void CheckAgainstOriginal(string number, PosReceipt original,
        IReadOnlyList<(string ItemId, decimal Quantity, decimal? UnitPrice)> lines)
    {
        // These are the quantities already returned per item across every recorded return on the
        // original, including returns recorded after closing. Items are grouped ignoring case.
        var returned = ReturnsOf(original.Number).SelectMany(x => x.Lines)
            .GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), StringComparer.OrdinalIgnoreCase);
        // Incoming lines are grouped by item, so two lines of the same item are checked as one
        // total.
        foreach (var g in lines.GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase))
        {
            // The item may appear on several original lines, for example at two different prices.
            // All of them count toward what was sold.
            var sold = original.Lines.Where(l => string.Equals(l.ItemId, g.Key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (sold.Count == 0)
            {
                throw new DomainException("المرتجع " + number + ": الصنف " + g.Key + " ليس في الإيصال " + original.Number + ".");
            }
            if (g.Any(l => l.Quantity <= 0))
            {
                throw new DomainException("المرتجع " + number + ": الكمية موجبة.");
            }
            // السعر إن حُمل فهو سعر بيعه في الإيصال الأصلي.
            if (g.Any(l => l.UnitPrice is { } p && !sold.Any(s => s.UnitPrice == p)))
            {
                throw new DomainException("المرتجع " + number + ": الصنف " + g.Key + " بغير سعر بيعه في الإيصال " + original.Number + ".");
            }
            // Suppose 3 plus 2 copies were sold and 1 was returned before, leaving 4. A request
            // for 3 plus 2 (5 copies) is then rejected.
            decimal remainder = sold.Sum(l => l.Quantity) - returned.GetValueOrDefault(g.Key);
            decimal quantity = g.Sum(l => l.Quantity);
            if (quantity > remainder)
            {
                throw new DomainException("المرتجع " + number + ": من " + g.Key + " (" + quantity + ") أكثر مما بقي في الإيصال " + original.Number + " (" + remainder + ").");
            }
        }
    }

    /// <summary>
    /// يحفظ آخر إيصالات الوردية ويقفلها: مبيعاتها ومرتجعاتها غير المرحّلة فاتورة واحدة مجمّعة بسطور
    /// صافية، بقيدها وصرف مخزونها وتكلفتها، وفرق الدرج بين النقدية المعدودة والمتوقعة قيد عجز أو
    /// زيادة. وردية بلا مبالغ ولا سطور تُقفل بلا فاتورة.
    /// </summary>
    public Document CloseShift(PosShiftClosing closing) => transaction.Run(
        "CloseShift", () =>
        {
            // This check comes before Sync because Sync quietly accepts known receipts on a closed
            // shift. Without it, a repeated close would build a second invoice.
            PosShift? recorded = pos.FindShift(closing.Shift.Id ?? "");
            if (recorded != null && recorded.IsClosed)
            {
                throw new DomainException("الوردية " + recorded.Id + " مغلقة من قبل.");
            }
            (PosShift shift, PosDevice device, _) = Sync(closing.Shift, closing.Receipts);
            // This cannot be null, because Sync has already thrown when settings are missing.
            PosSettings settings = pos.Settings!;
            // The counted cash must be zero or more and already rounded to the currency's
            // precision.
            if (closing.CountedCash < 0 || currency.Round(closing.CountedCash) != closing.CountedCash)
            {
                throw new DomainException("النقدية المعدودة مبلغ موجب بدقة العملة.");
            }
            if (closing.ClosedAtUtc.Kind != DateTimeKind.Utc)
            {
                throw new DomainException("وقت الإغلاق بتوقيت UTC.");
            }
            // The business date from the closing drives the invoice, the journal entries and the
            // stock moves, separately from ClosedAtUtc.
            DateOnly date = closing.Date;
            StockLocation warehouse = inventory.Location(device.WarehouseId);
            // Only receipts without a document are taken. Returns recorded after closing carry
            // this shift's id but already have their own document, so they are left out.
            var pending = pos.ReceiptsOf(shift.Id).Where(r => r.DocumentId == null).ToList();
            var sales = pending.Where(r => r.Kind == PosReceiptKind.Sale).ToList();
            var returns = pending.Where(r => r.Kind == PosReceiptKind.Return).ToList();
            // Cash and card are netted: for example, 120 in cash sales minus 20 in cash returns
            // gives 100.
            decimal cash = sales.Sum(r => r.Cash) - returns.Sum(r => r.Cash);
            decimal card = sales.Sum(r => r.Card) - returns.Sum(r => r.Card);

            // Sale lines count +1 and return lines count −1, grouped by upper-cased item and unit
            // price. For example, 3 copies sold at 40 with a discount of 6, less 1 returned at 40
            // with a discount of 2, gives 2 copies with a discount of 4. Groups that net to zero
            // quantity are dropped. Ordering by item, then price, makes the line order stable.
            var netted = sales.SelectMany(r => r.Lines).Select(l => (l, 1m))
                .Concat(returns.SelectMany(r => r.Lines).Select(l => (l, -1m)))
                .GroupBy(x => (Item: x.l.ItemId.ToUpperInvariant(), x.l.UnitPrice))
                .Select(g => (
                    Item: g.First().l.ItemId, g.Key.UnitPrice,
                    Quantity: g.Sum(x => x.Item2 * x.l.Quantity), Discount: g.Sum(x => x.Item2 * x.l.Discount)))
                .Where(g => g.Quantity != 0)
                .OrderBy(g => g.Item, StringComparer.Ordinal).ThenBy(g => g.UnitPrice).ToList();
            List<DocumentLine> lines = ToDocumentLines(
                netted.Select(g => (g.Item, g.Quantity, g.UnitPrice, g.Discount)), settings);

            Document? invoice = null;
            // Gross is the net money taken across both payment methods.
            decimal gross = cash + card;
            // A shift with neither lines nor money closes without an invoice.
            if (lines.Count > 0 || gross != 0)
            {
                // The leftover between the money taken and the computed net plus tax becomes the
                // invoice's tax adjustment, so the journal entry agrees with the money collected.
                decimal net = lines.Sum(l => l.Net(currency));
                decimal tax = gross - net - TaxCalculation.Of(lines, currency);
                // One unit of the smallest currency step: with 2 decimals this is 0.01.
                decimal cent = 1m / (decimal) Math.Pow(10, currency.Decimals);
                // The allowed rounding gap is one currency unit per line plus one per receipt. For
                // example, 3 lines and 5 receipts at 2 decimals allow 0.08; anything larger is
                // rejected as a mismatch.
                if (Math.Abs(tax) > cent * (lines.Count + pending.Count))
                {
                    throw new DomainException("مجموع إيصالات الوردية " + shift.Id + " (" + gross + ") لا يطابق سطورها (" + (net + TaxCalculation.Of(lines, currency)) + ").");
                }
                // Money with no lines left, when every item nets to zero, passes the tolerance
                // check but is still refused here.
                if (lines.Count == 0)
                {
                    throw new DomainException("في الوردية " + shift.Id + " مبالغ بلا سطور.");
                }
                // The invoice sits on the device's warehouse and carries the rounding leftover as
                // its tax adjustment.
                invoice = documents.Create(
                    InvoiceType, date, companyId, branchId, currency, locationId: warehouse.Id, taxAdjustment: tax);
                foreach (var line in lines)
                {
                    invoice.AddLine(line);
                }
                // The invoice is approved and then numbered before posting, because the journal
                // description and reference use its number.
                documents.Approve(invoice);
                documents.AssignNumber(invoice);
                // The device's treasury and card accounts are attached together with the separate
                // cash and card parts. The card account may be null when no card money was taken.
                JournalEntry posted = posting.Post(new AccountingEvent(
                        "Pos.Sale", date, currency, "Document", invoice.Id, "فاتورة وردية نقطة البيع " + invoice.Number + " — " + device.Name,
                        invoice.Number)
                    .WithAccount("Cash", device.TreasuryAccount).WithAccount("Bank", device.CardAccount)
                    .With("Cash.Part", cash).With("Card.Part", card)
                    .With("Net", invoice.Net).With("Tax", invoice.Tax));
                decimal cost = 0;
                // Stock is issued once per item, summing the item's lines across prices, and only
                // when that sum is positive. The issue returns the cost, which is added up here.
                foreach (var group in invoice.Lines.GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase))
                {
                    decimal quantity = group.Sum(l => l.Quantity);
                    if (quantity > 0)
                    {
                        cost += inventory.Issue(date, group.Key, warehouse.Id, quantity,
                            "Document", invoice.Id, "صرف مبيعات نقطة البيع " + invoice.Number);
                    }
                }
                // Cost of sales is posted only when the issues produced a positive cost.
                if (cost > 0)
                {
                    posting.Post(new AccountingEvent(
                            "Sale.COGS", date, currency, "Document", invoice.Id, "تكلفة مبيعات " + invoice.Number,
                            invoice.Number)
                        .With("Cost", cost));
                }
                // The invoice is marked posted under the sale journal number only after stock and
                // cost have been recorded.
                documents.Post(invoice, posted.Number);
            }
            // The drawer difference is counted cash minus opening cash plus net cash. For example,
            // opening 200 plus net cash 1350 is expected as 1550, so a count of 1540 gives −10, a
            // shortage.
            decimal difference = closing.CountedCash - (shift.OpeningCash + cash);
            if (difference != 0)
            {
                // When there is no invoice, the shift itself is the source. Exactly one of
                // Shortage and Surplus is non-zero.
                posting.Post(new AccountingEvent(
                        "Pos.DrawerDifference", date, currency, invoice == null ? "PosShift" : "Document",
                        invoice?.Id ?? shift.Id, "فرق درج الوردية " + shift.Id + " — " + warehouse.Name,
                        invoice?.Number)
                    .WithAccount("Cash", device.TreasuryAccount)
                    .With("Shortage", difference < 0 ? -difference : 0)
                    .With("Surplus", difference > 0 ? difference : 0));
            }
            // The shift returned by Sync, with its fresh sync time, is stored with the closing
            // time, the counted cash and the invoice id, which is null when there was no invoice.
            pos.PutShift(shift with {
                ClosedAtUtc = closing.ClosedAtUtc, CountedCash = closing.CountedCash, InvoiceId = invoice?.Id
            });
            return invoice;
        });

    /// <summary>
    /// مرتجع إيصال بعد إغلاق ورديته: مرتجع مبيعات على فاتورة الوردية بقيده وإعادة المخزون بتكلفته،
    /// وإيصال مرتجع مسجّل بإشارته إلى الأصل ومرحّل بمستنده. يُرد نقدًا من خزينة الجهاز أو على حساب
    /// بطاقته، ولا يتجاوز ما بقي في الإيصال والفاتورة.
    /// </summary>
    public Document ReturnReceipt(PosLateReturn r) => transaction.Run(
        "ReturnReceipt", () =>
        {
            // Like Sync, this needs saved settings, because the tax category and price mode come
            // from them.
            PosSettings settings = pos.Settings
                ?? throw new DomainException("أكمل إعداد نقاط البيع في رَقيم قبل أول وردية.");
            // Unlike CheckReceipt, surrounding spaces are trimmed here instead of being rejected.
            string number = (r.Number ?? "").Trim();
            if (number.Length == 0)
            {
                throw new DomainException("الإيصال بلا رقم.");
            }
            // The new number must not be used by any receipt at all.
            if (pos.FindReceipt(number) != null)
            {
                throw new DomainException("الإيصال " + number + " مسجّل من قبل.");
            }
            PosDevice device = pos.FindDevice(r.DeviceId ?? "")
                ?? throw new DomainException("جهاز نقطة بيع غير معرّف: " + r.DeviceId);
            if (!device.IsActive)
            {
                throw new DomainException("الجهاز " + device.Id + " موقوف.");
            }
            // الجهاز يكتب في مخزنه.
            transaction.AuthorizeLocation("ReturnReceipt", device.WarehouseId);
            if (r.AtUtc.Kind != DateTimeKind.Utc)
            {
                throw new DomainException("وقت الإيصال " + number + " بتوقيت UTC.");
            }
            if (string.IsNullOrWhiteSpace(r.Cashier))
            {
                throw new DomainException("الإيصال " + number + " بلا كاشير.");
            }
            // The original sale is looked up across every shift, not just the device's current
            // one.
            PosReceipt original = pos.FindReceipt(r.ReturnOf ?? "")
                ?? throw new DomainException("إيصال غير مسجّل: " + r.ReturnOf);
            if (original.Kind != PosReceiptKind.Sale)
            {
                throw new DomainException("المرتجع على إيصال بيع، و" + original.Number + " ليس كذلك.");
            }
            // المرتجع هنا على فاتورة وردية مغلقة؛ قبل الإغلاق يكون داخل الوردية على الجهاز.
            PosShift shift = pos.FindShift(original.ShiftId);
            // The shift must be both closed and invoiced. A shift closed without an invoice cannot
            // take a late return.
            if (!shift.IsClosed || shift.InvoiceId == null)
            {
                throw new DomainException("وردية الإيصال " + original.Number + " لم تُغلق؛ مرتجعه داخلها على الجهاز.");
            }
            // A card refund goes to the device's card account, so that account is required.
            if (r.ToCard && device.CardAccount == null)
            {
                throw new DomainException("الجهاز " + device.Id + " بلا حساب بطاقة.");
            }
            if (r.Lines.Count == 0)
            {
                throw new DomainException("المرتجع " + number + " بلا سطور.");
            }
            // Prices are passed as null because the return takes its prices from the original sale
            // below.
            CheckAgainstOriginal(number, original,
                r.Lines.Select(l => (l.ItemId, l.Quantity, (decimal?) null)).ToList());
            Document invoice = documents.Get(shift.InvoiceId!);
            // A return dated before its invoice is refused.
            if (r.Date < invoice.Date)
            {
                throw new DomainException("تاريخ المرتجع قبل تاريخ الفاتورة " + invoice.Number + ".");
            }

            // سطور الإيصال الجديد بسعر البيع الأصلي وبحصتها من خصمه مقرّبة بدقة العملة.
            var lines = new List<PosReceiptLine>();
            // Each returned item takes the price of its first matching original line and a
            // proportional share of that line's discount. For example, 4 copies sold with a
            // discount of 10 and 1 returned gives a discount of 2.50.
            foreach (var byItem in r.Lines.GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase))
            {
                decimal quantity = byItem.Sum(l => l.Quantity);
                PosReceiptLine sale = original.Lines.First(l => string.Equals(
                    l.ItemId, byItem.Key, StringComparison.OrdinalIgnoreCase));
                lines.Add(new PosReceiptLine(sale.ItemId, quantity, sale.UnitPrice,
                    currency.Round(sale.Discount * quantity / sale.Quantity)));
            }
            // One total is computed and refunded through the single chosen payment method.
            decimal total = PosMath.Total(lines, settings, policy.DefaultVatRate, currency);
            // لا يُرد بطريقة دفع أكثر مما قُبض بها بعد المرتجعات السابقة.
            IEnumerable<PosReceipt> earlier = ReturnsOf(original.Number);
            // Only the chosen method is limited, by what the original took that way minus earlier
            // returns paid back that way.
            if (r.ToCard
                ? total > original.Card - earlier.Sum(x => x.Card)
                : total > original.Cash - earlier.Sum(x => x.Cash))
            {
                throw new DomainException("المرتجع " + number + " يرد أكثر مما قُبض بطريقة دفعه في الإيصال " + original.Number + ".");
            }
            // The invoice's own remaining returnable quantities are checked too, because one
            // invoice covers every receipt of the shift and other returns may already have been
            // made against it.
            Dictionary<string, decimal> remaining = sales.Returnable(invoice.Id)
                .ToDictionary(x => x.ItemId, x => x.Remaining, StringComparer.OrdinalIgnoreCase);
            foreach (PosReceiptLine returnLine in lines)
            {
                if (returnLine.Quantity > remaining.GetValueOrDefault(returnLine.ItemId))
                {
                    throw new DomainException("المرتجع من " + returnLine.ItemId + " أكثر مما بقي في الفاتورة " + invoice.Number + ".");
                }
            }
            List<DocumentLine> documentLines = ToDocumentLines(
                lines.Select(l => (l.ItemId, l.Quantity, l.UnitPrice, l.Discount)), settings);
            // As in CloseShift, the gap between the receipt total and the computed net plus tax is
            // carried as the document's tax adjustment.
            decimal settlement = total - documentLines.Sum(l => l.Net(currency)) - TaxCalculation.Of(documentLines, currency);
            // The SRET document is created without a location and is linked to the shift invoice.
            Document returned = documents.Create("SRET", r.Date, companyId, branchId, currency,
                taxAdjustment: settlement);
            returned.ReferenceTo(invoice.Id);
            foreach (DocumentLine line in documentLines)
            {
                returned.AddLine(line);
            }
            documents.Approve(returned);
            documents.AssignNumber(returned);
            // The event's Cash account is the card account for a card refund and the treasury
            // account otherwise.
            JournalEntry posted = posting.Post(new AccountingEvent(
                    "SaleReturn.Cash", r.Date, currency, "Document", returned.Id,
                    "مرتجع مبيعات " + returned.Number + " من الفاتورة " + invoice.Number + " — إيصال " + original.Number,
                    returned.Number)
                .WithAccount("Cash", r.ToCard ? device.CardAccount! : device.TreasuryAccount)
                .With("Net", returned.Net).With("Tax", returned.Tax).With("Gross", returned.Total));
            decimal cost = 0;
            foreach (PosReceiptLine line in lines)
            {
                // The unit cost is the average value of the invoice's issue moves for this item.
                // For example, 3 copies issued at a total of 45 give 15 each, so returning 2 puts
                // back 30. With no issue moves, the stock comes back at zero value.
                List<StockMove> layers = inventory.Moves.Where(m =>
                    m.SourceId == invoice.Id && m.QuantityOut > 0 &&
                    string.Equals(m.ItemId, line.ItemId, StringComparison.OrdinalIgnoreCase)).ToList();
                decimal soldQty = layers.Sum(m => m.QuantityOut);
                decimal unitCost = soldQty > 0
                    ? layers.Sum(m => m.Value) / soldQty : 0;
                decimal lineValue = currency.Round(line.Quantity * unitCost);
                // المرتجع يعود إلى مخزن الفاتورة، أو إلى مخزن الجهاز إن لم يكن لها مخزن.
                inventory.Receive(r.Date, line.ItemId, invoice.LocationId ?? device.WarehouseId,
                    line.Quantity, lineValue, "Document", returned.Id, "مرتجع مبيعات " + returned.Number);
                cost += lineValue;
            }
            // The cost reversal is posted only when it is positive.
            if (cost > 0)
            {
                posting.Post(new AccountingEvent(
                        "SaleReturn.Cost", r.Date, currency, "Document", returned.Id,
                        "تكلفة مرتجع " + returned.Number, returned.Number)
                    .With("Cost", cost));
            }
            documents.Post(returned, posted.Number);
            // The return receipt is stored under the original's shift, with the total in Cash or
            // in Card according to the method. Since it already carries a document, CloseShift and
            // ShiftRows skip it, but ReturnsOf still counts it against future returns.
            pos.AddReceipt(new PosReceipt(number, original.ShiftId, device.Id, r.AtUtc,
                PosReceiptKind.Return, original.Number, lines,
                r.ToCard ? 0 : total, r.ToCard ? total : 0, r.Cashier.Trim(), DocumentId: returned.Id));
            return returned;
        });

    /// <summary>
    /// سطور المستند من سطور الإيصال بفئة ضريبة نقطة البيع؛ الأسعار الشاملة للضريبة تُفصل عنها،
    /// والخصم السالب يُعد صفرًا.
    /// </summary>
    private List<DocumentLine> ToDocumentLines(
        IEnumerable<(string ItemId, decimal Quantity, decimal UnitPrice, decimal Discount)> lines,
        PosSettings settings)
    {
        // When prices include tax and the rate is not zero, both price and discount are converted
        // to their net-of-tax amounts. At a rate of 0.14, a price of 57 becomes 50.0000, kept at
        // two extra decimals, and a discount of 11.40 becomes 10.00. Otherwise the values pass
        // through unchanged. In both cases a negative discount is clamped to zero.
        decimal rate = TaxCategories.RateFor(settings.Tax, policy.DefaultVatRate);
        // السعر الصافي بخانتين زائدتين على دقة العملة، والخصم بدقة العملة.
        return lines.Select(g => settings.PricesIncludeTax && rate != 0
            ? new DocumentLine(g.ItemId, g.Quantity,
                Math.Round(g.UnitPrice / (1 + rate), currency.Decimals + 2, MidpointRounding.AwayFromZero),
                currency.Round(Math.Max(g.Discount, 0) / (1 + rate)), rate, settings.Tax)
            : new DocumentLine(g.ItemId, g.Quantity, g.UnitPrice, Math.Max(g.Discount, 0),
                rate, settings.Tax)).ToList();
    }

    /// <summary>الورديات للشاشة مرتّبة من الأحدث، وفرق الدرج لا يُزعم قبل الإقفال.</summary>
    public IReadOnlyList<PosShiftRow> ShiftRows() => pos.Shifts
        .OrderByDescending(s => s.OpenedAtUtc).Select(s =>
        {
            // Only the shift's own receipts without a document are counted, which matches what
            // CloseShift nets and leaves out returns recorded after closing.
            var receipts = pos.ReceiptsOf(s.Id).Where(r => r.DocumentId == null).ToList();
            var sales = receipts.Where(r => r.Kind == PosReceiptKind.Sale).ToList();
            var returns = receipts.Where(r => r.Kind == PosReceiptKind.Return).ToList();
            // Cash and card are net of returns, as they are when the shift is closed.
            decimal cash = sales.Sum(r => r.Cash) - returns.Sum(r => r.Cash);
            decimal card = sales.Sum(r => r.Card) - returns.Sum(r => r.Card);
            // الفرق بعد عدّ الكاشير فقط.
            decimal expected = s.OpeningCash + cash;
            // The difference is shown only after a cash count has been recorded. The invoice
            // number is shown only when the invoice can be found.
            return new PosShiftRow(s, sales.Count, returns.Count, cash, card, expected,
                s.CountedCash is { } counted ? counted - expected : null,
                s.InvoiceId == null ? null : documents.Find(s.InvoiceId)?.Number);
        }).ToList();
}
