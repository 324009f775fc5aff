namespace EasilyFramework.EntityFrameworkCore;

/// <summary>
/// Exposes whether soft-deleted rows are filtered from queries.
/// </summary>
public interface ISoftDeleteQueryFilter
{
    bool IsSoftDeleteFilterEnabled { get; }

    /// <summary>
    /// Entities that the next save removes for real instead of soft-deleting them.
    /// </summary>
    ISet<object> HardDeletedEntities { get; }
}
