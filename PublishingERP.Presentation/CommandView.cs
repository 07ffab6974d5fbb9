using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>A command the way a tile or toolbar shows it.</summary>
public sealed class CommandView
{
    public CommandView(AppCommand command, string path, WorkspaceViewModel owner, bool allowed)
    {
        Command = command; Path = path; IsAllowed = allowed;
        // Running a command first closes the search panel.
        Run = new RelayCommand(() => { owner.IsSearchOpen = false; owner.Execute(command); },
            () => IsAvailable);
    }

    public bool IsAllowed { get; }
    public AppCommand Command { get; }
    public string Title => Command.Title;
    public string Icon => "Icon." + Command.Icon;
    public bool Large => Command.Large;
    public bool IsAvailable => Command.IsAvailable && IsAllowed;

    /// <summary>The group the command belongs to.</summary>
    public string Path { get; }

    /// <summary>
    /// A command that is not available yet says so ahead of one the user is not allowed to run.
    /// </summary>
    public string ToolTip => Command.IsAvailable
        ? IsAllowed ? Title : Texts.Format("Cmd.NotAllowed", Title)
        : Texts.Format("Cmd.NotYet", Title);

    public RelayCommand Run { get; }

    // The sales invoice is shown as the primary command.
    public bool IsPrimary => Command.Id == "SalesInvoice";
}
