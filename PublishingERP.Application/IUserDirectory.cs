namespace PublishingERP.Application;

/// <summary>دليل مستخدمي المؤسسة: البحث والقائمة والإضافة والتعديل والعدّ.</summary>
public interface IUserDirectory
{
    /// <summary>المستخدم بمعرّفه، أو <c>null</c> إن لم يوجد.</summary>
    UserAccount? Find(string userId);

    /// <summary>كل المستخدمين، مرتّبين بالمعرّف.</summary>
    IReadOnlyList<UserAccount> All();

    void Add(UserAccount user);

    /// <summary>يحفظ المستخدم المعدَّل، ومن عدّله ومتى.</summary>
    void Update(UserAccount u, string byUserId, DateTime atUtc);

    int Count();
}
