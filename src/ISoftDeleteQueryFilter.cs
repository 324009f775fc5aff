namespace EasilyFramework.EntityFrameworkCore;

/// <summary>
/// Exposes whether soft-deleted rows are filtered from queries.
/// </summary>
public interface ISoftDeleteQueryFilter
{
    bool IsSoftDeleteFilterEnabled { get; }
}
