using System;
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// Pre-Publication Service Invoice.
///
/// Typesetting, Legal Deposit registration, a cover designer — a supplier's charge for a service,
/// traced to the book it was incurred for and posted as a purchase.
/// </summary>
public sealed class ServiceInvoiceViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private string? _supplier, _edition;
    private Choice<TaxCategory>? _tax;
    private string _date = "", _category = "", _amount = "";

    public ServiceInvoiceViewModel(ErpSession session)
    {
        _s = session;
        Suppliers = PublishingLists.Parties(session, PartyRoles.Supplier);
        // Despite the property name, the choices are book stock items from Books, and their ids
        // are posted as the edition.
        Editions = PublishingLists.Books(session);
        TaxChoices = TaxText.Choices(session.Sales.VatRate);

        Save = new RelayCommand(() => Attempt(Post));
        PolicyText = Texts.Format("Pub.Policy." + session.Kernel.Policy.PrePublicationCost, "");

        Clear();
    }

    public IReadOnlyList<PublishingERP.Presentation.Choice<string>> Suppliers { get; }

    /// <summary>Narrowed to books the publishing layer knows — not every stocked item can be one.</summary>
    public IReadOnlyList<PublishingERP.Presentation.Choice<string>> Editions { get; }

    public RelayCommand Save { get; }

    /// <summary>The pre-publication cost policy, stated on the screen.</summary>
    public string PolicyText { get; }

    public string Hint => Texts.Get("Pub.Service.Hint");

    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }

    public string Category { get => _category; set => Set(ref _category, value ?? ""); }

    public string AmountText { get => _amount; set => Set(ref _amount, value ?? ""); }

    public string? SupplierCode { get => _supplier; set => Set(ref _supplier, value); }

    public string? EditionCode { get => _edition; set => Set(ref _edition, value); }

    public IReadOnlyList<PublishingERP.Presentation.Choice<TaxCategory>> TaxChoices { get; }

    /// <summary>The tax category of the charge; the first choice by default.</summary>
    public PublishingERP.Presentation.Choice<TaxCategory>? Tax { get => _tax; set => Set(ref _tax, value); }

    private void Clear()
    {
        DateText = Display.Date(_s.Today);
        // This assumes TaxChoices is never empty; an empty list would throw here.
        Tax = TaxChoices[0];
        Category = "";
        AmountText = "";
        SupplierCode = Suppliers.FirstOrDefault()?.Value;
        EditionCode = Editions.FirstOrDefault()?.Value;
    }

    private void Post()
    {
        // Each required pick is checked before the amount is parsed, so the first missing one is
        // the one reported.
        string edition = EditionCode ?? throw new DomainException(Texts.Get("Pub.EditionRequired"));
        string supplier = SupplierCode ?? throw new DomainException(Texts.Get("Pub.SupplierRequired"));
        if (string.IsNullOrWhiteSpace(Category)) throw new DomainException(Texts.Get("Pub.CategoryRequired"));

        decimal amount = PublishingLists.Amount(AmountText, "Voucher.AmountInvalid");
        var voucher = SessionCommands.Do(_s, _s.Operations.BuyPrePublicationService,
            VoucherText.Date(DateText), _s.Kernel.CompanyId, _s.Kernel.BranchId, supplier,
            Category.Trim(), amount, edition, Tax?.Value ?? TaxCategory.OutOfScope);

        // The total is read before Clear resets the form, so the confirmation shows the posted
        // figure.
        decimal total = voucher.Total;
        Clear();
        Info = Texts.Format("Pub.Service.Posted", voucher.Number!, Display.Money(total, _s.Currency.Decimals));
    }
}
