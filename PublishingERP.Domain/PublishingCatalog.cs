/*
 * Keeps the catalogue's books, editions and author contracts in id-keyed dictionaries and answers
 * lookups over them. Load fills an empty catalogue once and makes that content the accepted
 * baseline. Change tracking reports entries that differ from the baseline, and AcceptChanges
 * resets it. Capture and Restore copy the dictionaries so that a failed transaction can roll them
 * back.
 */
namespace PublishingERP.Domain;

/// <summary>
/// The catalogue: books and editions, and the authors' contracts.
/// </summary>
public sealed class PublishingCatalog : ITransactional, IChangeTracking {
    /// <summary>
    /// Ids are compared ignoring case, so "B1" and "b1" name the same book; every dictionary here,
    /// including the copies, uses the same comparer.
    /// </summary>
    private readonly Dictionary<string, Book> _books = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Edition> _editions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AuthorContract> _contracts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The accepted dictionaries hold the baseline from the last Load or AcceptChanges; they are
    /// replaced whole, never edited in place.
    /// </summary>
    private Dictionary<string, Book> _acceptedBooks = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, Edition> _acceptedEditions = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, AuthorContract> _acceptedContracts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>All books, in no particular order.</summary>
    public IReadOnlyCollection<Book> Books => _books.Values;
    /// <summary>All editions.</summary>
    public IReadOnlyCollection<Edition> Editions => _editions.Values;
    /// <summary>All author contracts.</summary>
    public IReadOnlyCollection<AuthorContract> Contracts => _contracts.Values;

    /// <summary>The author's contract by id, or null.</summary>
    public AuthorContract? FindContract(string id) => _contracts.GetValueOrDefault(id);
    /// <summary>The author's contract by id.</summary>
    public AuthorContract GetContract(string id) => _contracts.TryGetValue(id, out var c) ? c : throw new DomainException($"عقد غير معرّف: {id}");
    /// <summary>The active contract for an author — book-specific first, then the general one; null when there is none.</summary>
    public AuthorContract? ContractFor(string authorCode, string? bookId = null) {
        // Only active contracts of this author count; the author code is matched ignoring case.
        var cs = _contracts.Values.Where(c => c.IsActive && string.Equals(c.AuthorPartyCode, authorCode, StringComparison.OrdinalIgnoreCase)).ToList();
        // A contract for the given book wins, with the general one (null BookId) as fallback; with
        // no bookId only general contracts are considered. Example: an author holding a general
        // contract and one for "B7" gets the B7 contract for "B7" and the general one for "B9".
        return (bookId is null ? null : cs.FirstOrDefault(c => string.Equals(c.BookId, bookId, StringComparison.OrdinalIgnoreCase)))
            ?? cs.FirstOrDefault(c => c.BookId is null);
    }

    /// <summary>Book by id, or null.</summary>
    public Book? FindBook(string id) => _books.GetValueOrDefault(id);
    /// <summary>Edition by id, or null.</summary>
    public Edition? FindEdition(string id) => _editions.GetValueOrDefault(id);
    /// <summary>Book by id.</summary>
    public Book GetBook(string id) => _books.TryGetValue(id, out var b) ? b : throw new DomainException($"كتاب غير معرّف: {id}");
    /// <summary>Edition by id.</summary>
    public Edition GetEdition(string id) => _editions.TryGetValue(id, out var e) ? e : throw new DomainException($"طبعة غير معرّفة: {id}");
    /// <summary>A book's editions, in ordinal id order.</summary>
    public IReadOnlyList<Edition> EditionsOf(string bookId) => _editions.Values.Where(e => string.Equals(e.BookId, bookId, StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.Id, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Put overwrites any entry with the same id, and unlike Load it does not check that an
    /// edition's book exists.
    /// </summary>
    internal void Put(Book b) => _books[b.Id] = b;
    internal void Put(Edition e) => _editions[e.Id] = e;
    internal void Put(AuthorContract c) => _contracts[c.Id] = c;
    /// <summary>Loader use — books, editions and contracts.</summary>
    internal void Load(IEnumerable<Book> books, IEnumerable<Edition> editions, IEnumerable<AuthorContract>? contracts = null) {
        // Contracts already present do not block a load; only existing books or editions do.
        if (_books.Count > 0 || _editions.Count > 0) throw new DomainException("لا تُحمَّل بطاقات النشر فوق بطاقات قائمة.");
        foreach (var b in books) _books[b.Id] = b;
        foreach (var e in editions) {
            // Books are loaded first, so an edition must name a book from this same call.
            if (!_books.ContainsKey(e.BookId)) throw new DomainException($"الطبعة {e.Id} على كتاب غير موجود: {e.BookId}.");
            _editions[e.Id] = e;
        }
        // A null contracts argument loads none.
        foreach (var c in contracts ?? []) _contracts[c.Id] = c;
        // Loaded books, editions and contracts belong in the acceptance set from the first
        // load, or CollectChanges would report them all as changed.
        _acceptedBooks = new(_books, StringComparer.OrdinalIgnoreCase);
        _acceptedEditions = new(_editions, StringComparer.OrdinalIgnoreCase);
        _acceptedContracts = new(_contracts, StringComparer.OrdinalIgnoreCase);
    }

    void IChangeTracking.CollectChanges(ChangeSet changes) {
        // An entry is reported when it is new or compares unequal to its accepted value; results
        // are sorted by ordinal id so the order does not depend on dictionary enumeration.
        changes.Books.AddRange(_books.Values.Where(b => !_acceptedBooks.TryGetValue(b.Id, out var a) || a != b).OrderBy(b => b.Id, StringComparer.Ordinal));
        changes.Editions.AddRange(_editions.Values.Where(e => !_acceptedEditions.TryGetValue(e.Id, out var a) || a != e).OrderBy(e => e.Id, StringComparer.Ordinal));
        changes.Contracts.AddRange(_contracts.Values.Where(c => !_acceptedContracts.TryGetValue(c.Id, out var a) || a != c).OrderBy(c => c.Id, StringComparer.Ordinal));
    }
    void IChangeTracking.AcceptChanges() {
        _acceptedBooks = new(_books, StringComparer.OrdinalIgnoreCase);
        _acceptedEditions = new(_editions, StringComparer.OrdinalIgnoreCase);
        _acceptedContracts = new(_contracts, StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The snapshot copies each dictionary, so Put calls after Capture do not alter it.
    /// </summary>
    object ITransactional.Capture() => new Snapshot(new(_books, StringComparer.OrdinalIgnoreCase), new(_editions, StringComparer.OrdinalIgnoreCase), new(_contracts, StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Restore refills the same readonly dictionaries rather than replacing them and leaves the
    /// accepted baseline alone, so CollectChanges afterwards still compares against the last
    /// acceptance.
    /// </summary>
    void ITransactional.Restore(object state) { var s = (Snapshot)state; _books.Clear(); foreach (var kv in s.Books) _books[kv.Key] = kv.Value; _editions.Clear(); foreach (var kv in s.Editions) _editions[kv.Key] = kv.Value; _contracts.Clear(); foreach (var kv in s.Contracts) _contracts[kv.Key] = kv.Value; }
    private sealed record Snapshot(Dictionary<string, Book> Books, Dictionary<string, Edition> Editions, Dictionary<string, AuthorContract> Contracts);
}
