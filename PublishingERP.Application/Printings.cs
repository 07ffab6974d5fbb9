using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// تحويل إدخال الموظف إلى «طبعة» بعينها. يُقبل معرّف طبعة أو معرّف كتاب، وتُفتح
/// طبعة جديدة حين تكون طبعات الكتاب قد استُلمت أو صدر لها أمر طباعة.
/// </summary>
public static class Printings
{
    /// <summary>
    /// الطبعة المرجعية لإدخال: المعرّف، ثم معرّف الكتاب (آخر طبعاته غير المتصرّف
    /// فيها، أو نسخة جديدة تُعرّف حين تطبع).
    /// </summary>
    public static Edition Resolve(string id, PublishingCatalog? catalog,
        DocumentService documents, MasterDataService masterData, int printRun, bool forNewOrder)
    {
        // Find may fill catalog from the master data, so the edition lookup below sees it even
        // when the caller passed null.
        var key = Find(id, ref catalog, masterData);

        // An edition id wins over a book id; only when the key names no edition is it treated as a
        // book.
        if (catalog?.FindEdition(key) is { } identified)
            return identified;

        // The latest printing not yet received is reused; for a new order it must also have no
        // posted order, otherwise a fresh printing is opened with a run of at least 1.
        return masterData.PrintingsOf(key).LastOrDefault(e =>
            !Used(documents, e, "GRN") && (!forNewOrder || !Used(documents, e, "PRO")))
            ?? masterData.NewPrinting(key, Math.Max(printRun, 1));
    }

    /// <summary>
    /// الطبعة المرجعية لعرض/تقرير: المعرّف، ثم أول طبعات الكتاب، وإلا ما يعيده
    /// <see cref="Resolve"/> دون أمر طباعة جديد.
    /// </summary>
    public static Edition First(string id, PublishingCatalog? catalog, DocumentService documents,
        MasterDataService masterData)
    {
        var key = Find(id, ref catalog, masterData);
        // For display the first printing of the book is enough; a new printing is opened only when
        // the book has none.
        return catalog?.FindEdition(key) ?? masterData.PrintingsOf(key).FirstOrDefault()
            ?? Resolve(key, catalog, documents, masterData, 1, false);
    }

    /// <summary>تحويل الإدخال الحرفي إلى مفتاح إدخال يُقبل إما طبعة أو كتابًا.</summary>
    private static string Find(string id, ref PublishingCatalog? catalog, MasterDataService masterData)
    {
        // A null id becomes an empty key, which then fails the lookup and throws instead of
        // passing null on.
        var key = (id ?? "").Trim();
        catalog ??= masterData?.Catalog;
        return catalog?.FindEdition(key) is not null || masterData?.BookOf(key) is not null
            ? key
            : throw new DomainException("طبعة غير معرّفة: " + key);
    }

    /// <summary>الطبعة مذكورة في مستند مرحَّل من النوع المطلوب.</summary>
    private static bool Used(DocumentService documents, Edition e, string type)
        => documents.All.Any(d => d.Type.Code == type && d.Status == DocumentStatus.Posted
            && string.Equals(d.EditionId, e.Id, StringComparison.OrdinalIgnoreCase));
}
