using Microsoft.EntityFrameworkCore;

namespace EasilyFramework.EntityFrameworkCore.Uow;

/// <summary>
/// Provides access to the DbContext for a specific DB context type.
/// </summary>
public interface IEfCoreDbContextProvider<TDbContext> where TDbContext : DbContext
{
    /// <summary>
    /// Gets the DbContext instance associated with the current unit of work.
    /// </summary>
    Task<TDbContext> GetDbContextAsync(bool isReadOnly = false);
}
