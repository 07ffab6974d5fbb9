/*
 * Builds the reports page. Each catalog report becomes a tile, which can be opened only when the
 * command catalog has a page for it and the permission check allows that page. The full section
 * list is built once in the constructor and kept in _all. Section and search changes run Apply,
 * which derives the visible sections and the favourites strip from it. Toggling a favourite writes
 * the comma list back to local options and runs Apply again.
 */
namespace PublishingERP.Presentation;

public sealed class ReportsCenterViewModel : PageViewModel
{
    readonly ILocalOptions _options;
    readonly List<ReportSectionView> _all;
    string _section;
    string _search = "";
    IReadOnlyList<ReportSectionView> _visible = Array.Empty<ReportSectionView>();
    IReadOnlyList<ReportTile> _favorites = Array.Empty<ReportTile>();

    public ReportsCenterViewModel(ILocalOptions options, Func<string, bool> allowed, Action<string> open, string section = null)
    {
        _options = options;

        // A report is live when its page is in the command catalog; the rest arrive disabled with a "later" or "soon" badge.
        var commands = CommandCatalog.All.Where(x => x.Command.Page is not null).GroupBy(x => x.Command.Id).ToDictionary(g => g.Key, g => g.First().Command);

        // Favourites are read before the tiles are built, and a saved id marks a tile only when
        // that tile can be opened.
        var favorites = Saved();

        _all = ReportCatalog.Sections.Select(s =>
        {
            var tiles = s.Reports.Select(r =>
            {
                var command = commands.GetValueOrDefault(r.Id);
                // A report without a page gets a later or soon badge, while a report whose page is
                // denied keeps an empty badge and gets a not-allowed description.
                var canOpen = command is not null && allowed(command.Page);
                return new ReportTile(
                    r.Id,
                    command?.Icon ?? s.Icon,
                    command is null ? Texts.Get(r.Later ? "Reports.Later" : "Reports.Soon") : "",
                    canOpen,
                    command is not null && !canOpen ? Texts.Get("Reports.NotAllowed") : null,
                    canOpen && favorites.Contains(r.Id),
                    t => open(t.Id),
                    Toggle);
            }).ToList();

            return new ReportSectionView(s.Id, Texts.Get("Cmd." + ReportCatalog.SectionCommand(s.Id)), Texts.Format("Reports.Count", tiles.Count), tiles);
        }).ToList();

        SectionChoices = [new Choice<string>(null, Texts.Get("Reports.All")), .. _all.Select(s => new Choice<string>(s.Id, s.Title))];
        // An unknown or null section falls back to null, which matches the first "all" choice.
        _section = _all.Any(s => s.Id == section) ? section : null;

        // Runs once here so Sections and Favorites are filled before the first binding.
        Apply();
    }

    public IReadOnlyList<Choice<string>> SectionChoices { get; }

    public string Section
    {
        get => _section;
        set { if (Set(ref _section, value)) Apply(); }
    }

    public string SearchText
    {
        get => _search;
        set { if (Set(ref _search, value ?? "")) Apply(); }
    }

    public IReadOnlyList<ReportSectionView> Sections
    {
        get => _visible;
        private set { if (Set(ref _visible, value)) Raise(nameof(HasNoMatch)); }
    }

    public IReadOnlyList<ReportTile> Favorites
    {
        get => _favorites;
        private set { if (Set(ref _favorites, value)) Raise(nameof(HasFavorites)); }
    }

    public bool HasFavorites => _favorites.Count > 0;

    public bool HasNoMatch => _visible.Count == 0;

    /// <summary>
    /// Counts every tile in _all, whatever the section or search filter.
    /// </summary>
    public int Total => _all.Sum(s => s.Tiles.Count);

    public int Available => _all.Sum(s => s.Tiles.Count(t => !t.HasBadge));

    // The favourite ids are saved as a comma list.
    HashSet<string> Saved() => (_options.Current.ReportFavorites ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);

    void Toggle(ReportTile tile)
    {
        tile.IsFavorite = !tile.IsFavorite;

        var ids = _all.SelectMany(s => s.Tiles).Where(t => t.IsFavorite).Select(t => t.Id).ToList();
        // The ids follow catalog order, and null is saved when none are left.
        _options.Save(_options.Current with { ReportFavorites = ids.Count == 0 ? null : string.Join(',', ids) });

        Apply();
    }

    void Apply()
    {
        // The query and each title and description go through the same Normalize, so an empty
        // query keeps every tile.
        var q = CommandCatalog.Normalize(_search);

        // The with-copy gives each visible section its own filtered list, so _all keeps every
        // tile, and sections with no match drop out, which makes HasNoMatch true.
        Sections = _all.Where(s => _section is null || s.Id == _section)
            .Select(s => s with { Tiles = s.Tiles.Where(t => q.Length == 0 || CommandCatalog.Normalize(t.Title).Contains(q) || CommandCatalog.Normalize(t.Description).Contains(q)).ToList() })
            .Where(s => s.Tiles.Count > 0)
            .ToList();

        // Favourites ignore both the section and the search filter.
        Favorites = _all.SelectMany(s => s.Tiles).Where(t => t.IsFavorite).ToList();
    }
}
