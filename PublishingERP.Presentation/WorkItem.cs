namespace PublishingERP.Presentation;

/// <summary>
/// One work-list tile of the warehouse home: its title, the count as text, its icon key,
/// whether there is any work on it, and the command that opens its page.
/// </summary>
public sealed record WorkItem(string Title, string Value, string Icon, bool HasWork, RelayCommand Open);
