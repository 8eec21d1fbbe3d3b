/*
 * Common base for persisted entities. It holds the key, the soft-delete and publish flags and the
 * timestamps. Each state change goes through Update, which stamps ModifiedDateTime with local
 * time.
 */
namespace Sydavo.Pakages.Entities;

public abstract class BaseEntity<TKey>
{
    public TKey Id { get; protected set; }

    public bool IsDeleted { get; protected set; }

    /// <summary>
    /// New entities start published, and Archive/UnArchive toggle this flag.
    /// </summary>
    public bool Published { get; protected set; } = true;

    public DateTime CreatedDateTime { get; protected set; } = DateTime.Now;

    public DateTime? ModifiedDateTime { get; protected set; }

    public void Delete()
    {
        IsDeleted = true;
        Update();
    }

    public void UnDelete()
    {
        IsDeleted = false;
        Update();
    }

    public void Archive()
    {
        Published = false;
        Update();
    }

    public void UnArchive()
    {
        Published = true;
        Update();
    }

    public void Update() => ModifiedDateTime = DateTime.Now;
}
