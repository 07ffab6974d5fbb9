namespace PublishingERP.Presentation;

/// <summary>Where the point of sale keeps its local state.</summary>
public interface IPosStore
{
    PosLocalState Load();
    void Save(PosLocalState state);
}

/// <summary>An in-memory store.</summary>
public sealed class MemoryPosStore : IPosStore
{
    /// <summary>
    /// This starts empty, so the first Load gives a fresh state.
    /// </summary>
    private string _json = "";

    public PosLocalState Load() => PosLocalState.FromJson(_json);

    public void Save(PosLocalState state) => _json = state.ToJson();
}
