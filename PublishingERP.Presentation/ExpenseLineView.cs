namespace PublishingERP.Presentation;

/// <summary>
/// One line of the expense invoice being entered: an expense account, an amount and an optional
/// description; editing the amount recalculates the totals.
/// </summary>
public sealed class ExpenseLineView : ObservableObject
{
    private readonly ExpenseInvoiceViewModel _owner;
    private Choice<string>? _account;
    private string _amount = "", _description = "";

    internal ExpenseLineView(ExpenseInvoiceViewModel owner)
    {
        _owner = owner;
        Remove = new RelayCommand(() => owner.RemoveLine(this));
    }

    public RelayCommand Remove { get; }

    public IReadOnlyList<Choice<string>> Accounts => _owner.Accounts;

    /// <summary>The 1-based position in the grid.</summary>
    public int LineNo => _owner.Lines.IndexOf(this) + 1;

    internal void Renumber() => Raise(nameof(LineNo));

    public Choice<string>? Account { get => _account; set => Set(ref _account, value); }

    public string AmountText
    {
        get => _amount;
        set { if (Set(ref _amount, value ?? "")) _owner.Recalculate(); }
    }

    /// <summary>Blank: the line takes the invoice's description.</summary>
    public string Description { get => _description; set => Set(ref _description, value ?? ""); }

    /// <summary>Empty only when no account is chosen and the amount is blank.</summary>
    internal bool IsEmpty => _account?.Value is null && _amount.Trim().Length == 0;
}
