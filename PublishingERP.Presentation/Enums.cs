/*
 * Declares the fixed value sets used by presentation code for covers, licensing, point of sale,
 * printing, reports, invoices and vouchers.
 */
namespace PublishingERP.Presentation;

/// <summary>
/// Members have no explicit values, so each maps to its position, e.g. Ready is 0 and Failed is 8;
/// reordering them changes any stored or cast integers.
/// </summary>
public enum CoverRowState
{
    Ready,
    Replace,
    Large,
    Unmatched,
    NotIsbn,
    Duplicate,
    TooLarge,
    Uploaded,
    Failed
}

public enum DeveloperUnlock
{
    Unlocked,
    Wrong,
    Locked
}

public enum HomePeriod
{
    Today,
    Month,
    Quarter,
    Year
}

public enum InvoiceState
{
    Paid,
    Credit,
    Partial,
    Overdue
}

public enum LabelKind
{
    Shelf,
    Carton
}

/// <summary>
/// Grace is listed first, so an unset LicenseCondition field defaults to Grace, not Unlicensed.
/// </summary>
public enum LicenseCondition
{
    Grace,
    Unlicensed,
    Active,
    Expiring,
    Expired,
    Suspended,
    Released,
    ExcessDevice,
    Revoked
}

public enum LicenseFailure
{
    InvalidCode,
    TooManyAttempts,
    DeviceLimit,
    Released,
    CloudCode,
    Unreachable,
    Server,
    WarehouseLimit
}

public enum PosStage
{
    Device,
    Open,
    Sell,
    Return,
    Close,
    Held,
    Settings
}

public enum PrintColumnKind
{
    Normal,
    LineNumber,
    Discount,
    LineTax
}

public enum PrintPage
{
    A4,
    A5Landscape,
    A5
}

public enum PrintSampleKind
{
    Invoice,
    Receipt,
    Quotation,
    Statement
}

public enum ReportCell
{
    Text,
    Code,
    Date,
    Quantity,
    Money,
    Count,
    Percent
}

public enum VoucherKind
{
    Receipt,
    Payment
}
