using System.Collections.Generic;

namespace PublishingERP.Presentation;

/// <summary>
/// One ribbon tab (ADR-062). Title is resolved at read: a
/// value here would freeze at design time, and the spec's rule is
/// that every presented string comes from a keyed table.
/// </summary>
public sealed record CommandTab(string Id, IReadOnlyList<CommandGroup> Groups)
{
    /// <summary>Current-language label for <see cref="Id"/>.</summary>
    public string Title
    {
        get => Texts.Get("Tab." + Id);
    }
}

/// <summary>One group on a ribbon tab — a band of related commands.</summary>
public sealed record CommandGroup(string Id, IReadOnlyList<AppCommand> Commands)
{
    /// <summary>Current-language label for <see cref="Id"/>.</summary>
    public string Title
    {
        get => Texts.Get("Grp." + Id);
    }
}

/// <summary>
/// One command on a ribbon — an id, its icon, its keyed label and, when
/// the screen is ready, the page that shows it. A command with no page yet
/// stays on the ribbon as a disabled tile announcing that it is on its way,
/// so the ribbon never shows a feature that does not exist and never loses
/// one (ADR-036).
/// </summary>
public sealed record AppCommand(string Id, string Icon, bool Large, string? Page = null)
{
    /// <summary>Current-language label for <see cref="Id"/>.</summary>
    public string Title
    {
        get => Texts.Get("Cmd." + Id);
    }

    /// <summary>
    /// True when a page exists to show and the tile can run. A command
    /// without one is still drawn — just disabled and labelled as pending.
    /// </summary>
    public bool IsAvailable
    {
        get => Page != null;
    }
}
