namespace EasilyFramework.Uow;

/// <summary>
/// Lists the entities whose changes are not saved yet.
/// </summary>
public interface IEntityChangeTracker
{
    IEnumerable<object> GetTrackedEntities();
}
