/*
 * Records describe tabs built from titled groups of commands, while DocumentTab holds one open
 * page whose content can be replaced after it is created.
 */
namespace PublishingERP.Presentation;

public sealed record GroupView(string Title, IReadOnlyList<CommandView> Commands, string Tone = "blue")
{
    public static readonly string[] Tones = ["blue", "green", "gold", "violet"];
}
public sealed record TabView(string Id, string Title, IReadOnlyList<GroupView> Groups);

public sealed class DocumentTab : ObservableObject
{
    private object _content;
    public DocumentTab(string page, string title, string icon, object content, bool canClose, Action<DocumentTab> close)
    {
        Page = page;
        Title = title;
        Icon = icon;
        _content = content;
        CanClose = canClose;
        // The closure hands this tab to the owner's callback, and canClose, fixed at construction,
        // decides whether the command can run.
        Close = new RelayCommand(() => close(this), () => canClose);
    }

    public string Page { get; }
    public string Title { get; }
    public string Icon { get; }
    public bool CanClose { get; }
    public RelayCommand Close { get; }
    /// <summary>
    /// The setter goes through Set so a content change is reported to observers.
    /// </summary>
    public object Content { get => _content; set => Set(ref _content, value); }
}
