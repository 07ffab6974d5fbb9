using PublishingERP.Presentation;

namespace PublishingERP.Desktop;

/// <summary>Which face this copy runs: the accounting desktop ("main") unless the start says
/// otherwise with <c>--face warehouse</c> or <c>--face pos</c>, as a shortcut or the installer gives it.</summary>
public static class Face
{
    public static string Current { get; private set; } = AppFaces.Main;

    /// <summary>Reads the start's arguments; a face the desktop does not run counts as main.</summary>
    public static void Detect()
    {
        var args = Environment.GetCommandLineArgs();
        var at = Array.IndexOf(args, "--face");
        var named = at >= 0 && at + 1 < args.Length ? args[at + 1].Trim().ToLowerInvariant() : null;
        Current = named is AppFaces.Warehouse or AppFaces.Pos ? named : AppFaces.Main;
    }
}
