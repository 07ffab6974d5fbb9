namespace PublishingERP.Presentation;

/// <summary>
/// A report as the home page shows it — an icon and words a person already recognises.
/// </summary>
public sealed class ReportTile : ObservableObject
{
    public ReportTile(string id, string icon, string badge, bool canOpen, string toolTip, bool favorite,
        Action<ReportTile> open, Action<ReportTile> toggle)
    {
        Id = id;
        // Icons are looked up under the "Icon." prefix, so the catalog gives bare names.
        Icon = "Icon." + icon;
        Badge = badge;
        CanOpen = canOpen;
        ToolTip = toolTip;
        _favorite = favorite;
        // Both commands are disabled when the tile cannot open, so a report that cannot be opened
        // cannot be made a favourite either.
        Open = new RelayCommand(() => open(this), () => CanOpen);
        ToggleFavorite = new RelayCommand(() => toggle(this), () => CanOpen);
    }

    public string Id { get; }
    public string Title => Texts.Get("Cmd." + Id);
    public string Description => Texts.Get("Rep." + Id);

    /// <summary>The first phrase of the description.</summary>
    public string Short
    {
        get
        {
            var text = Description;
            // A cut at position zero keeps the whole text, so the short form is never empty while
            // a description exists.
            var cut = text.IndexOfAny(['.', ':']);
            return cut > 0 ? text[..cut] : text;
        }
    }

    public string Icon { get; }

    /// <summary>Words in a chip on the corner.</summary>
    public string Badge { get; }
    public bool HasBadge => Badge.Length > 0;
    public bool CanOpen { get; }
    public string ToolTip { get; }

    bool _favorite;
    /// <summary>
    /// Setting raises change notice so the star updates without rebuilding the tile.
    /// </summary>
    public bool IsFavorite { get => _favorite; internal set => Set(ref _favorite, value); }

    public RelayCommand Open { get; }
    public RelayCommand ToggleFavorite { get; }
}

/// <summary>A heading and its row of tiles.</summary>
public sealed record ReportSectionView(string Id, string Title, string CountText, IReadOnlyList<ReportTile> Tiles);
