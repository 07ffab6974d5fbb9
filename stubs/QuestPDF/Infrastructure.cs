// A stand-in for QuestPDF (not served): the interfaces and settings types of QuestPDF.Infrastructure.

namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

public enum ImageFormat { Png }

/// <summary>A slot in the layout that takes exactly one child.</summary>
public interface IContainer { }

/// <summary>A document that can be generated to PDF or to images.</summary>
public interface IDocument { }

/// <summary>What Document.Create hands out: each Page call adds a set of pages.</summary>
public interface IDocumentContainer
{
    void Page(Action<Fluent.PageDescriptor> handler);
}

/// <summary>How GenerateImages rasterises each page.</summary>
public sealed class ImageGenerationSettings
{
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    public int RasterDpi { get; set; } = 288;
}
