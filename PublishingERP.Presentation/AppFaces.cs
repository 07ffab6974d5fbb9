using PublishingERP.Application;

namespace PublishingERP.Presentation;

/// <summary>
/// Which operating faces this build ships: the accounting desktop, the warehouse, the
/// point-of-sale till and the online catalogue.
/// </summary>
public static class AppFaces
{
    public const string Main = "main";
    public const string Warehouse = "warehouse";
    public const string Pos = "pos";
    public const string Web = "web";

    /// <summary>May this user open this face?</summary>
    public static bool Admits(string face, UserAccount user) =>
        face switch
        {
            Warehouse => user.IsAdmin || user.Can(Permission.UseWarehouse),
            Pos => user.IsAdmin || user.Can(Permission.UsePos),
            _ => true,
        };
}
