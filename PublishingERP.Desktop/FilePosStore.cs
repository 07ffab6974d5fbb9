using System.IO;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop;

/// <summary>The till's local state in a JSON file beside the settings, as MemoryPosStore keeps it in memory.</summary>
public sealed class FilePosStore : IPosStore
{
    private readonly string _path;

    public FilePosStore(string path) => _path = path;

    /// <summary>
    /// A missing file gives a fresh state, as an empty store does.
    /// </summary>
    public PosLocalState Load() => PosLocalState.FromJson(File.Exists(_path) ? File.ReadAllText(_path) : "");

    public void Save(PosLocalState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, state.ToJson());
    }
}
