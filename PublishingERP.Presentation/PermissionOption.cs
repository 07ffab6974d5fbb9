using PublishingERP.Application;

namespace PublishingERP.Presentation;

/// <summary>One right as a check box on the accounts page.</summary>
public sealed class PermissionOption : ObservableObject
{
    private bool _checked;

    public PermissionOption(Permission permission) => Value = permission;

    public Permission Value { get; }

    /// <summary>The right's name, as the accounts list names it.</summary>
    public string Title => Texts.Get("Perm." + Value);

    public bool IsChecked
    {
        get => _checked;
        set => Set(ref _checked, value);
    }
}
