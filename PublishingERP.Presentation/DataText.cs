namespace PublishingERP.Presentation;

/// <summary>
/// Text that comes out of the database — a description, a document type's name, a note the
/// program wrote when it posted — as the screen shows it. Such text was written once, in the
/// language of the day it was saved (the program's own names are Arabic).
/// </summary>
public static class DataText
{
    /// <summary>
    /// Null reads as empty, and the surrounding spaces go. In English, a stored text that the
    /// English texts translate under <c>Data.</c> + the text reads in English; any other text
    /// is shown as it was saved, since what someone typed has no other language.
    /// </summary>
    public static string Of(string? text)
    {
        var stored = text?.Trim() ?? "";
        if (stored.Length == 0 || Texts.IsRightToLeft) return stored;
        var key = "Data." + stored;
        return Texts.HasOwn(Texts.English, key) ? Texts.Get(key) : stored;
    }
}
