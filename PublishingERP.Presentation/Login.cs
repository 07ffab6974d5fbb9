using System.Globalization;
using PublishingERP.Domain;
using PublishingERP.Persistence;

namespace PublishingERP.Presentation;

/// <summary>
/// The connection page: where the server address and the credentials to reach
/// it are entered.
/// </summary>
public sealed class ConnectionViewModel : PageViewModel
{
    /// <summary>
    /// Returns null when the connection succeeds, otherwise the reason it failed, which is shown as
    /// a refusal.
    /// </summary>
    private readonly Func<ServerAddress, string?> _connect;

    private string _host;
    private string _port;
    private string _user;
    private string _password = "";
    /// <summary>The database is not typed here: the one in use is kept.</summary>
    private readonly string _database;

    /// <summary>
    /// Starts from the address in use, so retyping is rarely needed.
    /// </summary>
    public ConnectionViewModel(ServerAddress current, string? problem,
        Func<ServerAddress, string?> connect)
    {
        _connect = connect;
        _host = current.Host;
        _port = current.Port.ToString(CultureInfo.InvariantCulture);
        _user = current.User;
        _database = current.Database;
        // A problem handed in from a previous attempt is shown on arrival; with none, Problem is
        // empty and HasProblem is false.
        Problem = problem is null ? "" : Texts.Format("Connection.Problem", problem);

        Connect = new RelayCommand(() => Attempt(DoConnect));
    }

    public string Problem { get; }
    public bool HasProblem => Problem.Length > 0;

    public RelayCommand Connect { get; }

    /// <summary>
    /// Null from the view becomes empty, so the checks below never meet a null.
    /// </summary>
    public string Host { get => _host; set => Set(ref _host, value ?? ""); }
    public string Port { get => _port; set => Set(ref _port, value ?? ""); }
    public string User { get => _user; set => Set(ref _user, value ?? ""); }
    public string Password { get => _password; set => Set(ref _password, value ?? ""); }

    /// <summary>
    /// An empty password is passed on as none.
    /// </summary>
    private void DoConnect()
    {
        if (string.IsNullOrWhiteSpace(Host))
            throw new DomainException(Texts.Get("Connection.HostRequired"));
        // Digits are converted to Western form first so a port typed in another script still
        // parses; NumberStyles.None refuses signs, spaces and separators.
        if (!int.TryParse(Display.Western(Port), NumberStyles.None, CultureInfo.InvariantCulture, out int port) ||
            port is < 1 or > 65535)
            throw new DomainException(Texts.Get("Connection.PortInvalid"));
        if (string.IsNullOrWhiteSpace(User))
            throw new DomainException(Texts.Get("Connection.UserRequired"));

        // Host and user are trimmed here; the password is passed exactly as typed.
        string? problem = _connect(new ServerAddress(Host.Trim(), port, User.Trim(),
            Password.Length == 0 ? null : Password, _database));
        if (problem is not null) throw new DomainException(Texts.Format("Connection.Failed", problem));
    }
}

/// <summary>
/// Asks for a superuser credential to change a server's settings; the password
/// is cleared as soon as it is submitted.
/// </summary>
public sealed class ServerAdminViewModel : PageViewModel
{
    private readonly ShellViewModel _shell;
    private string _user = "postgres";

    public ServerAdminViewModel(ShellViewModel shell)
    {
        _shell = shell;
        Submit = new RelayCommand(() => Attempt(() =>
        {
            // The password is copied and the field emptied before the shell is called, so it is
            // cleared even if that call throws.
            string password = Password;
            Password = "";
            _shell.ContinueAsServerAdmin(User, password);
        }));
    }

    public string Server => Display.Isolate(_shell.Admin.Server.Host + ":" + _shell.Admin.Server.Port.ToString(CultureInfo.InvariantCulture));
    public string User { get => _user; set => Set(ref _user, value ?? ""); }
    /// <summary>
    /// A plain property that raises no change notice, so clearing it does not update the view by
    /// itself.
    /// </summary>
    public string Password { get; set; } = "";
    public RelayCommand Submit { get; }
}
