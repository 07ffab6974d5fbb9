using System.Windows;
using System.Windows.Markup;

namespace PublishingERP.Desktop;

/// <summary>Picks the wordmark from the brand dictionary by the app's text direction: the Arabic
/// face under right-to-left, the Latin face otherwise; Alternate picks the other face.</summary>
[MarkupExtensionReturnType(typeof(System.Windows.Media.Geometry))]
public sealed class WordmarkExtension : MarkupExtension
{
    public bool Alternate { get; set; }

    /// <summary>
    /// The dictionary is read from this pack URI each time a value is provided.
    /// </summary>
    private static readonly Uri Source = new(
        "pack://application:,,,/PublishingERP.Desktop;component/Brand/Brand.xaml", UriKind.Absolute);

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The Arabic key is chosen when direction and Alternate differ. Under RTL, Alternate=true
        // gives the Latin face.
        bool arabic = PublishingERP.Presentation.Texts.IsRightToLeft != Alternate;
        // A new dictionary is loaded on every call, so the face follows the direction at the time
        // the XAML is parsed.
        return new ResourceDictionary { Source = Source }[arabic ? "Brand.Wordmark" : "Brand.WordmarkLatin"];
    }
}
