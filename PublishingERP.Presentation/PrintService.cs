namespace PublishingERP.Presentation;

/// <summary>
/// Renders a document to PDF and hands it to the print output.
/// </summary>
public sealed class PrintService
{
    public PrintService(IDocumentPrinter printer, IPrintOutput output)
    {
        Printer = printer;
        Output = output;
    }

    public IDocumentPrinter Printer { get; }
    public IPrintOutput Output { get; }

    /// <summary>
    /// With open set, the three-argument Deliver is called. Outputs that keep the default
    /// implementation ignore the flag.
    /// </summary>
    public string Print(PrintDocument document, bool open = false)
        => open
            ? Output.Deliver(document.FileName, Printer.Pdf(document), true)
            : Output.Deliver(document.FileName, Printer.Pdf(document));
}
