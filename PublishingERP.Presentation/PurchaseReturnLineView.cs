/*
 * One row of a purchase return, showing the bought, already-returned and remaining quantities of a
 * returnable purchase. Only the quantity can be typed; a change asks the owning screen to
 * recalculate, and the net amount is written back by the owner.
 */
using PublishingERP.Application;
using PublishingERP.Countries.UAE;
using PublishingERP.Countries.Egypt;
using PublishingERP.Domain;
using static PublishingERP.Presentation.Display;
using static PublishingERP.Presentation.Texts;
using static PublishingERP.Presentation.VoucherText;

namespace PublishingERP.Presentation;

/// <summary>
/// One line of a purchase return; only the quantity is typed.
/// </summary>
public sealed class PurchaseReturnLineView : ObservableObject
{
    private string _qty = "", _net = "";
    internal PurchaseReturnLineView(PurchaseReturnViewModel owner, ReturnablePurchase item, string name)
    { _owner = owner; Item = item; Name = name; }

    public ReturnablePurchase Item { get; }
    public string Name { get; }

    private static string Q(decimal q) => Display.AsQuantity(q);
    public string Bought => Q(Item.Bought);
    /// <summary>
    /// Left blank rather than showing zero when nothing has been returned yet.
    /// </summary>
    public string Returned => Item.Returned == 0 ? "" : Q(Item.Returned);
    public string Remaining => Q(Item.Remaining);

    private readonly PurchaseReturnViewModel _owner;
    /// <summary>
    /// Null is stored as an empty string, and the owner recalculates only when the text actually
    /// changed.
    /// </summary>
    public string QuantityText { get => _qty; set { if (Set(ref _qty, value ?? "")) _owner.Recalculate(); } }
    public string NetText { get => _net; internal set => Set(ref _net, value); }
}
