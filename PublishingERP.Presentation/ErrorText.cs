namespace PublishingERP.Presentation;

/// <summary>
/// An exception's message as the page shows it under the form.
/// </summary>
public static class ErrorText
{
    /// <summary>
    /// A message that is one of the program's text keys reads in the user's language; any other
    /// message — the rules' own sentences, a server's or the database's words — is shown as it
    /// came, all its lines kept (a rejected file lists its rows one per line), without the
    /// surrounding spaces.
    /// </summary>
    public static string Of(string message)
    {
        var text = (message ?? "").Trim();
        return text.Length > 0 && Texts.Has(text) ? Texts.Get(text) : text;
    }
}
