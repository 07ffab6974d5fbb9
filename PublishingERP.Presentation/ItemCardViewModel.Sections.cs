/*
 * Splits the item card into sections and kinds and keeps the chosen section and the kind-dependent
 * flags in step. Setting Kind raises the four kind flags, HasTitle and both labels, falls back to
 * the data section when the new kind has no printings, and then calls CodeInputsChanged. The four
 * Is… properties act as a radio group: setting one to true switches Kind, while setting one to
 * false does nothing.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

public sealed partial class ItemCardViewModel
{
    private StockItemKind _kind;
    private string _editionId;

    /// <summary>
    /// The sections of the card; a title shows them all, anything else only its data.
    /// </summary>
    public IReadOnlyList<Choice<int>> Sections { get; } =
    [
        new(0, Texts.Get("Card.Item.Section.Data")),
        new(1, Texts.Get("Card.Item.Section.Printings")),
        new(2, Texts.Get("Card.Item.Section.Contracts")),
        new(3, Texts.Get("Card.Item.Section.Cover")),
    ];

    public int Section
    {
        get => _section;
        set
        {
            // A section other than 0 is kept only while the kind has printings; otherwise any
            // value is stored as 0, so asking for section 2 on raw material stores 0. When Set
            // reports no change, no notifications are raised.
            if (!Set(ref _section, HasTitle ? value : 0))
                return;
            Raise(nameof(IsDataSection));
            Raise(nameof(IsPrintingsSection));
            Raise(nameof(IsContractsSection));
            Raise(nameof(IsCoverSection));
        }
    }

    public bool IsDataSection => _section == 0;
    public bool IsPrintingsSection => _section == 1;
    public bool IsContractsSection => _section == 2;
    public bool IsCoverSection => _section == 3;

    public StockItemKind Kind
    {
        get => _kind;
        set
        {
            if (!Set(ref _kind, value))
                return;
            Raise(nameof(IsBook));
            Raise(nameof(IsEducationalAid));
            Raise(nameof(IsOther));
            Raise(nameof(IsRawMaterial));
            Raise(nameof(HasTitle));
            Raise(nameof(IsbnLabel));
            Raise(nameof(AuthorLabel));
            // Stops a non-title item from staying on the printings, contracts or cover section
            // left over from an earlier title.
            if (!HasTitle)
                Section = 0;
            CodeInputsChanged();
        }
    }

    public bool IsBook
    {
        get => _kind == StockItemKind.Book;
        set
        {
            if (value)
                Kind = StockItemKind.Book;
        }
    }

    public bool IsEducationalAid
    {
        get => _kind == StockItemKind.EducationalAid;
        set
        {
            if (value)
                Kind = StockItemKind.EducationalAid;
        }
    }

    public bool IsOther
    {
        get => _kind == StockItemKind.Other;
        set
        {
            if (value)
                Kind = StockItemKind.Other;
        }
    }

    public bool IsRawMaterial
    {
        get => _kind == StockItemKind.RawMaterial;
        set
        {
            if (value)
                Kind = StockItemKind.RawMaterial;
        }
    }
}
