namespace PublishingERP.Presentation;

/// <summary>
/// The login in memory: the user and his password for ONE company, so the
/// dialog remembers what was typed last time and enters the password itself.
/// </summary>
public sealed record SavedLogin(string UserId, string Password);

/// <summary>
/// Where the logins are remembered, per COMPANY rather than per computer:
/// two companies on one machine must not share one memory, or signing into
/// one enters the other's admin.
/// </summary>
public interface ILoginVault
{
    SavedLogin? Load(string scope);
    void Save(string scope, SavedLogin login);
    void Clear(string scope);
}

public sealed class MemoryLoginVault : ILoginVault
{
    private readonly Dictionary<string, SavedLogin> _saved = new();
    public int Count => _saved.Count;

    public SavedLogin? Load(string scope)
        => _saved.TryGetValue(scope, out var login) ? login : null;

    /// <summary>
    /// A second Save under the same scope replaces the earlier login rather than adding one.
    /// </summary>
    public void Save(string scope, SavedLogin login)
        => _saved[scope] = login;

    /// <summary>
    /// Clearing a scope that holds nothing is allowed and changes nothing.
    /// </summary>
    public void Clear(string scope)
        => _saved.Remove(scope);
}

/// <summary>
/// What the login dialog shows as "remember me", derived from the vault once
/// and then driven by the checkbox alone. Deriving it again would make the
/// checkbox unable to change its mind.
/// </summary>
public sealed class LoginMemory
{
    private readonly ILoginVault? _vault;
    private readonly string _scope;

    public LoginMemory(ILoginVault? vault, string scope)
    {
        _vault = vault;
        _scope = scope;
        // With no vault, Saved stays null and Remember starts false.
        Saved = vault?.Load(scope);
        // Remember is derived here once only; after this the checkbox alone drives it, through
        // Set.
        Remember = Saved is not null;
    }

    public bool Available => _vault is not null;

    /// <summary>What was remembered last time, to fill the fields.</summary>
    public SavedLogin? Saved { get; }

    public bool Remember { get; private set; }

    /// <summary>Follows the checkbox; unticking it forgets what was saved.</summary>
    public void Set(bool remember)
    {
        Remember = remember;
        // Unticking forgets at once, before any sign-in, so a cancelled dialog still leaves
        // nothing remembered.
        if (!remember)
            _vault?.Clear(_scope);
    }

    /// <summary>Called only once the sign-in has succeeded.</summary>
    public void SignedIn(string userId, string password)
    {
        if (_vault is null)
            return;
        // Remember decides both ways: ticked overwrites the saved login, unticked clears any that
        // a previous sign-in left.
        if (Remember)
            _vault.Save(_scope, new(userId, password));
        else
            _vault.Clear(_scope);
    }
}
