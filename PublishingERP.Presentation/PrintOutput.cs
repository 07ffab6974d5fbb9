using System;
using System.IO;

namespace PublishingERP.Presentation;

/// <summary>
/// أين توضع الوثائق المطبوعة بصيغة PDF.
/// </summary>
public interface IPrintOutput
{
    /// <summary>
    /// يحفظ الوثيقة ويعود بمسارها.
    /// </summary>
    string Deliver(string fileName, byte[] pdf);

    /// <summary>
    /// يحفظ الوثيقة ويعود بمسارها؛ التنفيذ الافتراضي يتجاهل <c>open</c>.
    /// </summary>
    string Deliver(string fileName, byte[] pdf, bool open)
        => Deliver(fileName, pdf);
}

/// <summary>حفظ محلي في مجلد بعينه.</summary>
public sealed class FolderPrintOutput : IPrintOutput
{
    private readonly Func<string> _folder;

    public FolderPrintOutput(Func<string> folder) => _folder = folder;
    public FolderPrintOutput(string folder) : this(() => folder) { }

    public string Deliver(string fileName, byte[] pdf)
    {
        // The folder is read on every call, so a changed setting applies to the next document
        // without building a new output.
        var folder = _folder();
        Directory.CreateDirectory(folder);

        // ملف مشغول يُكتب باسم مغاير لا باستثناء.
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        // The first attempt uses the name as given, then "Invoice (2).pdf", "Invoice (3).pdf" and
        // so on for "Invoice.pdf".
        for (var n = 1; ; n++)
        {
            var candidate = Path.Combine(
                folder, n == 1 ? fileName : $"{stem} ({n}){extension}");
            // Up to attempt 19, a busy or denied file moves on to the next name. On attempt 20 the
            // exception reaches the caller, and any other exception does so at once.
            try
            {
                File.WriteAllBytes(candidate, pdf);
                return candidate;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && n < 20)
            {
            }
        }
    }
}
