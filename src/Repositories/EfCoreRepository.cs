/*
 * Implements a generic EF Core repository for one entity type, over a context supplied by an
 * IEfCoreDbContextProvider. Read methods ask the provider for a read-only context and build
 * queries from the entity set, starting from WithDetailsAsync whenever includeDetails is set.
 * Paging and specification queries share GetPagedListInternalAsync and ApplySpecificationAsync.
 * Write methods ask for a writable context, change tracking state and call SaveChangesAsync only
 * when autoSave is true. With the default of false, changes stay pending on the context until
 * something else saves it.
 */
using EasilyFramework.Domain.Entities;
using EasilyFramework.EntityFrameworkCore.Uow;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using EasilyFramework.Domain.Shared.Dtos;
using EasilyFramework.Domain.Specifications;
using Autofac.Core;
using EasilyFramework.Domain.Repositories;

namespace EasilyFramework.EntityFrameworkCore.Repositories;

/// <inheritdoc />
public class EfCoreRepository<TDbContext, TEntity> : IRepository<TEntity>
    where TDbContext : DbContext
    where TEntity : class, IEntity
{
    /// <inheritdoc />
    private readonly IEfCoreDbContextProvider<TDbContext> _dbContextProvider;

    /// <inheritdoc />
    public EfCoreRepository(IEfCoreDbContextProvider<TDbContext> dbContextProvider)
    {
        _dbContextProvider = dbContextProvider;
    }

    /// <inheritdoc />
    protected virtual async Task<TDbContext> GetDbContextAsync(bool isReadOnly = false)
    {
        // The isReadOnly flag is passed through unchanged, so what a read-only context means is up
        // to the provider.
        return await _dbContextProvider.GetDbContextAsync(isReadOnly);
    }

    /// <inheritdoc />
    protected virtual async Task<DbSet<TEntity>> GetDbSetAsync(bool isReadOnly = false)
    {
        return (await GetDbContextAsync(isReadOnly)).Set<TEntity>();
    }

    /// <inheritdoc />
    public virtual async Task<IQueryable<TEntity>> GetQueryableAsync()
    {
        // Every read path builds on this, so overriding it changes the base set for listing,
        // paging, counting and specifications alike.
        return (await GetDbSetAsync(isReadOnly: true)).AsQueryable();
    }

    /// <inheritdoc />
    public virtual async Task<long> GetCountAsync()
    {
        // Counts every row of the set with no filter, returning a long so large tables do not
        // overflow an int.
        return await ((await GetDbSetAsync(isReadOnly: true)).LongCountAsync());
    }

    /// <inheritdoc />
    public virtual async Task<List<TEntity>> GetListAsync(bool includeDetails = false)
    {
        // WithDetailsAsync is used only when details are requested; by default it returns the same
        // plain queryable as the set itself.
        IQueryable<TEntity> query = includeDetails
            ? await WithDetailsAsync()
            : await GetDbSetAsync(isReadOnly: true);

        return await query.ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<List<TEntity>> GetListAsync(
        Expression<Func<TEntity, bool>> predicate,
        bool includeDetails = false)
    {
        IQueryable<TEntity> query = includeDetails
            ? await WithDetailsAsync()
            : await GetDbSetAsync(isReadOnly: true);
        
        // The predicate is translated into the SQL WHERE clause, so it must be an expression EF
        // Core can translate.
        return await query
            .Where(predicate)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<PagedResultDto<TEntity>> GetPagedListAsync(
        int skipCount,
        int maxResultCount,
        string? sorting = null,
        bool includeDetails = false)
    {
        IQueryable<TEntity> query = includeDetails
            ? await WithDetailsAsync()
            : await GetDbSetAsync(isReadOnly: true);

        return await GetPagedListInternalAsync(query, skipCount, maxResultCount, sorting);
    }

    /// <inheritdoc />
    public virtual async Task<PagedResultDto<TEntity>> GetPagedListAsync(
        Expression<Func<TEntity, bool>> predicate,
        int skipCount,
        int maxResultCount,
        string? sorting = null,
        bool includeDetails = false)
    {
        IQueryable<TEntity> query = includeDetails
            ? await WithDetailsAsync()
            : await GetDbSetAsync(isReadOnly: true);

        // Filtering happens before the count in GetPagedListInternalAsync, so the total reflects
        // only matching rows.
        var filteredQuery = query.Where(predicate);

        return await GetPagedListInternalAsync(filteredQuery, skipCount, maxResultCount, sorting);
    }

    /// <inheritdoc />
    protected virtual async Task<PagedResultDto<TEntity>> GetPagedListInternalAsync(IQueryable<TEntity> query, int skipCount,
        int maxResultCount, string? sorting)
    {
        // The total is taken before sorting and paging, so it counts the whole filtered result;
        // with 45 matching rows, skipCount 20 and maxResultCount 10, items holds rows 21 to 30
        // while totalCount stays 45.
        var totalCount = await query.LongCountAsync();
        // When sorting is null or blank, no ORDER BY is applied, so the order of rows within a
        // page is left to the database.
        if (!string.IsNullOrWhiteSpace(sorting))
        {
            // The sorting text is parsed by System.Linq.Dynamic.Core, so a value such as "Name
            // desc" must name properties of TEntity.
            query = query.OrderBy(sorting);
        }

        var items = await query.Skip(skipCount).Take(maxResultCount).ToListAsync();

        return new PagedResultDto<TEntity>(totalCount, items);
    }

    /// <inheritdoc />
    public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
    {
        var dbContext = await GetDbContextAsync();

        // AddAsync only starts tracking the entity as Added; no row is written until
        // SaveChangesAsync runs here or later.
        var savedEntity = (await dbContext.Set<TEntity>().AddAsync(entity)).Entity;

        if (autoSave)
        {
            await dbContext.SaveChangesAsync();
        }

        return savedEntity;
    }

    /// <inheritdoc />
    public virtual async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
    {
        var dbContext = await GetDbContextAsync();

        // An empty sequence adds nothing, but with autoSave true SaveChangesAsync is still called.
        await dbContext.Set<TEntity>().AddRangeAsync(entities);

        if (autoSave)
        {
            await dbContext.SaveChangesAsync();
        }
    }


    /// <inheritdoc />
    public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false)
    {
        var dbContext = await GetDbContextAsync();

        // An entity not tracked by this context is attached first, which tracks it as Unchanged,
        // so that the next step can mark it.
        if (dbContext.Entry(entity).State == EntityState.Detached)
        {
            (await GetDbSetAsync()).Attach(entity);
        }

        // Setting Modified on the whole entry flags every property, so the update writes all
        // columns rather than only the changed ones.
        dbContext.Entry(entity).State = EntityState.Modified;

        if (autoSave)
        {
            await dbContext.SaveChangesAsync();
        }

        return entity;
    }

    /// <inheritdoc />
    public virtual async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
    {
        var dbContext = await GetDbContextAsync();

        // UpdateRange attaches untracked entities and marks them Modified in one call, matching
        // what UpdateAsync does per entity.
        dbContext.Set<TEntity>().UpdateRange(entities);

        if (autoSave)
        {
            await dbContext.SaveChangesAsync();
        }
    }

    /// <inheritdoc />
    public virtual async Task DeleteAsync(TEntity entity, bool autoSave = false)
    {
        var dbContext = await GetDbContextAsync();

        // Attaching first lets Remove work on an entity that was loaded elsewhere or built from
        // just its key.
        if (dbContext.Entry(entity).State == EntityState.Detached)
        {
            (await GetDbSetAsync()).Attach(entity);
        }

        (await GetDbSetAsync()).Remove(entity);

        if (autoSave)
        {
            await dbContext.SaveChangesAsync();
        }
    }

    /// <inheritdoc />
    public virtual async Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
    {
        var dbContext = await GetDbContextAsync();

        // RemoveRange marks each entity Deleted, attaching any that are untracked, so the result
        // is the same as calling DeleteAsync on each.
        dbContext.Set<TEntity>().RemoveRange(entities);

        if (autoSave)
        {
            await dbContext.SaveChangesAsync();
        }
    }

    /// <inheritdoc />
    public virtual async Task HardDeleteAsync(TEntity entity, bool autoSave = false)
    {
        var dbContext = await GetDbContextAsync();

        // The entity is attached first so that its state can be set on this context's entry.
        if (dbContext.Entry(entity).State == EntityState.Detached)
        {
            (await GetDbSetAsync()).Attach(entity);
        }

        // Marking the entity on the context is what separates a hard delete from DeleteAsync:
        // EasilyDbContext then removes the row instead of soft-deleting it.
        dbContext.Entry(entity).State = EntityState.Deleted;
        (dbContext as ISoftDeleteQueryFilter)?.HardDeletedEntities.Add(entity);

        if (autoSave)
        {
            await dbContext.SaveChangesAsync();
        }
    }

    /// <inheritdoc />
    public virtual async Task HardDeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
    {
        // The same context is used for every entity, so all deletions are saved together by a
        // single SaveChangesAsync.
        var dbContext = await GetDbContextAsync();

        // Each entity is handled one at a time because each must be attached, marked Deleted and
        // added to HardDeletedEntities on its own.
        foreach (var entity in entities)
        {
            if (dbContext.Entry(entity).State == EntityState.Detached)
            {
                dbContext.Set<TEntity>().Attach(entity);
            }

            dbContext.Entry(entity).State = EntityState.Deleted;
            (dbContext as ISoftDeleteQueryFilter)?.HardDeletedEntities.Add(entity);
        }

        if (autoSave)
        {
            await dbContext.SaveChangesAsync();
        }
    }

    /// <inheritdoc />
    public virtual async Task<List<TEntity>> GetListAsync(ISpecification<TEntity> specification,
                bool includeDetails = false, CancellationToken cancellationToken = default)
    {
        // Details default to off here but on in FirstOrDefaultAsync, so a list and a single fetch
        // using the same specification may load different navigations.
        var query = await ApplySpecificationAsync(specification, includeDetails);
        return await query.ToListAsync(cancellationToken);
    }

    /// <inheritdoc />
    public virtual async Task<TEntity?> FirstOrDefaultAsync(ISpecification<TEntity> specification,
        bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        var query = await ApplySpecificationAsync(specification, includeDetails);
        return await query.FirstOrDefaultAsync(cancellationToken);
    }

    /// <inheritdoc />
    public virtual async Task<long> CountAsync(ISpecification<TEntity> specification, CancellationToken cancellationToken = default)
    {
        var query = await GetQueryableAsync();
        // Only the specification's expression is used; no details or includes are applied, since a
        // count does not need them.
        return await query.LongCountAsync(specification.ToExpression(), cancellationToken);
    }

    /// <inheritdoc />
    public virtual async Task<bool> AnyAsync(ISpecification<TEntity> specification, CancellationToken cancellationToken = default)
    {
        var query = await GetQueryableAsync();
        // AnyAsync stops at the first match, so it is cheaper than comparing CountAsync with zero.
        return await query.AnyAsync(specification.ToExpression(), cancellationToken);
    }

    /// <inheritdoc />
    protected virtual async Task<IQueryable<TEntity>> ApplySpecificationAsync(ISpecification<TEntity> specification,
                bool includeDetails)
    {
        var query = includeDetails ? await WithDetailsAsync() : await GetQueryableAsync();

        // The filter is applied before includes; with EF Core the order of Where and Include does
        // not change which root rows are returned.
        query = query.Where(specification.ToExpression());

        // Only specifications that also implement ISpecificationWithIncludes add eager loading;
        // others are used as a filter alone.
        if (specification is ISpecificationWithIncludes<TEntity> specificationWithIncludes)
        {
            foreach (var include in specificationWithIncludes.Includes)
            {
                query = query.Include(include);
            }

            foreach (var includeString in specificationWithIncludes.IncludeStrings)
            {
                // String includes allow dotted paths for nested navigations that may be awkward to
                // express with a lambda.
                query = query.Include(includeString);
            }
        }

        return query;
    }


    /// <inheritdoc />
    protected virtual async Task<IQueryable<TEntity>> WithDetailsAsync()
    {
        // Returns the plain read-only queryable; subclasses override this to add Include calls,
        // and every includeDetails path picks them up.
        return await GetQueryableAsync();
    }
}
