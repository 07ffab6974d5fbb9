using System.Windows.Markup;

namespace PublishingERP.Desktop;

/// <summary>A label from <see cref="PublishingERP.Presentation.Texts"/> in the current language:
/// <c>{local:Text Login.Title}</c>.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TextExtension : MarkupExtension
{
    public TextExtension() { }

    public TextExtension(string key) => Key = key;

    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    /// <summary>
    /// Read when the XAML is loaded, so a page built after a language change shows the new language.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => PublishingERP.Presentation.Texts.Get(Key);
}
