/*
 * Wraps one DbContext and its optional transaction for a unit of work, and lists the entities with
 * pending inserts, updates or deletes.
 */
using System.Collections.Generic;
using System.Linq;
using EasilyFramework.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace EasilyFramework.EntityFrameworkCore.Uow;

public class EfCoreDatabaseApi : IDatabaseApi, IEntityChangeTracker
{
    public DbContext DbContext { get; }
    public IDbContextTransaction DbTransaction { get; }

    public EfCoreDatabaseApi(DbContext dbContext, IDbContextTransaction dbTransaction = null)
    {
        DbContext = dbContext;
        DbTransaction = dbTransaction;
    }

    public IEnumerable<object> GetTrackedEntities()
    {
        // The query is lazy, so entry states are read when the caller enumerates it.
        return DbContext.ChangeTracker.Entries()
            .Where(e => e.State == EntityState.Added || e.State == EntityState.Modified || e.State == EntityState.Deleted)
            .Select(e => e.Entity);
    }
}
