/*
 * Stores and loads user accounts in the users table, opening one connection from the PostgresStore
 * per call. Every write runs inside a transaction. Insert takes the caller's connection and
 * transaction, so it can join a larger unit of work, while Add wraps it in a transaction of its
 * own.
 */
using System.Data.Common;
using PublishingERP.Application;

namespace PublishingERP.Persistence;

/// <summary>
/// دليل المستخدمين في قاعدة البيانات: جدول <c>users</c>.
/// </summary>
public sealed class PostgresUserDirectory : IUserDirectory
{
    /// <summary>
    /// Find and All select this list, and Read looks up each column by name. A column removed here
    /// makes Read fail.
    /// </summary>
    private const string Columns =
        "user_id, display_name, password_hash, is_active, created_at, is_admin, permissions, language, warehouse_id";

    private readonly PostgresStore _store;

    public PostgresUserDirectory(PostgresStore store) => _store = store;

    /// <summary>
    /// Permissions are stored as an int and cast back to Permission. warehouse_id may be null.
    /// </summary>
    private static UserAccount Read(DbDataReader r) => new(
        r.Str("user_id"), r.Str("display_name"), r.GetString(r.GetOrdinal("password_hash")),
        r.GetBoolean(r.GetOrdinal("is_active")), r.Utc("created_at"), r.GetBoolean(r.GetOrdinal("is_admin")),
        (Permission)r.GetInt32(r.GetOrdinal("permissions")), r.Str("language"), r.NullableString("warehouse_id"));

    public UserAccount? Find(string userId)
    {
        using var c = _store.Open();
        // An unknown id gives null.
        return c.Query($"select {Columns} from users where user_id = @id", Read,
            ("id", userId)).SingleOrDefault();
    }

    public IReadOnlyList<UserAccount> All()
    {
        using var c = _store.Open();
        return c.Query($"select {Columns} from users order by user_id", Read);
    }

    public void Add(UserAccount user)
    {
        using var c = _store.Open();
        using var tx = c.BeginTransaction();
        Insert(c, tx, user);
        tx.Commit();
    }

    public void Update(UserAccount u, string byUserId, DateTime atUtc)
    {
        using var c = _store.Open();
        using var tx = c.BeginTransaction();
        var n = c.Execute(tx, @"update users set display_name = @name, password_hash = @hash, is_active = @active, is_admin = @admin,
                 permissions = @perm, language = @lang, warehouse_id = @wh, updated_by = @by, updated_at = @at
 where user_id = @id",
            ("id", u.UserId), ("name", u.DisplayName), ("hash", u.PasswordHash), ("active", u.IsActive),
            ("admin", u.IsAdmin), ("perm", (int)u.Permissions), ("lang", u.Language), ("wh", u.WarehouseId),
            ("by", byUserId), ("at", atUtc));
        // n counts the updated rows, so 0 means no such user. Throwing skips Commit, and disposing
        // the transaction rolls the update back.
        if (n != 1) throw new Domain.DomainException("مستخدم غير معرّف: " + u.UserId);
        tx.Commit();
    }

    public int Count()
    {
        using var c = _store.Open();
        // Postgres returns count(*) as bigint, hence the conversion to int.
        return Convert.ToInt32(c.Scalar(null, "select count(*) from users"));
    }

    /// <summary>
    /// Writes the account's own creation time and leaves updated_by and updated_at unset.
    /// </summary>
    internal static void Insert(DbConnection c, DbTransaction tx, UserAccount u) => c.Execute(tx,
        @"insert into users (user_id, display_name, password_hash, is_active, created_at, is_admin, permissions, language, warehouse_id)
values (@id, @name, @hash, @active, @at, @admin, @perm, @lang, @wh)",
        ("id", u.UserId), ("name", u.DisplayName), ("hash", u.PasswordHash), ("active", u.IsActive),
        ("at", u.CreatedAtUtc), ("admin", u.IsAdmin), ("perm", (int)u.Permissions), ("lang", u.Language),
        ("wh", u.WarehouseId));
}
