/*
 * Declares the contracts the presentation layer works through: running an operation for a session,
 * printing documents as PDF or images, exposing a save command and reloading.
 */
namespace PublishingERP.Presentation;

public interface ICommandGateway
{
    object Execute(ErpSession session, Delegate operation, object[] args, Func<object> local);
}

public interface IDocumentPrinter
{
    byte[] Pdf(PrintDocument document);
    IReadOnlyList<byte[]> Images(PrintDocument document, int dpi);
}

public interface IPostingForm
{
    RelayCommand Save { get; }
}

public interface IRefreshable
{
    void Reload();
}
