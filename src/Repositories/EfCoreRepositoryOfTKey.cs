/*
 * Adds primary-key operations to the entity repository it extends. GetAsync, and the single-ID
 * deletes, all go through FindAsync. The ID-based delete methods load the matching entities first,
 * then hand them to the entity-based delete overloads inherited from the base repository. An ID
 * with no matching row is skipped silently, except in GetAsync, which throws.
 */
using EasilyFramework.Domain.Entities;
using EasilyFramework.Domain.Repositories;
using EasilyFramework.EntityFrameworkCore.Uow;
using Microsoft.EntityFrameworkCore;

namespace EasilyFramework.EntityFrameworkCore.Repositories;

/// <summary>
/// EF Core 仓储实现（支持自定义主键类型）
/// </summary>
/// <typeparam name="TDbContext">DbContext 类型</typeparam>
/// <typeparam name="TEntity">实体类型</typeparam>
/// <typeparam name="TKey">主键类型</typeparam>
public class EfCoreRepository<TDbContext, TEntity, TKey> : EfCoreRepository<TDbContext, TEntity>, IRepository<TEntity, TKey>
    where TDbContext : DbContext
    where TEntity : class, IEntity<TKey>
{
    public EfCoreRepository(IEfCoreDbContextProvider<TDbContext> dbContextProvider)
        : base(dbContextProvider)
    {
    }

    /// <summary>
    /// 根据ID获取实体（带包含详情参数）
    /// </summary>
    public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true)
    {
        // A missing entity becomes KeyNotFoundException naming both the ID and the entity type.
        return await FindAsync(id, includeDetails) ?? throw new KeyNotFoundException($"未找到ID为 {id} 的实体 {typeof(TEntity).Name}");
    }

    /// <summary>
    /// 根据ID查找实体（带包含详情参数），未找到返回null
    /// </summary>
    public virtual async Task<TEntity?> FindAsync(TKey id, bool includeDetails = true)
    {
        // includeDetails picks the base repository's WithDetailsAsync query; otherwise the plain
        // DbSet is queried.
        var queryable = includeDetails
            ? await WithDetailsAsync()
            : (await GetDbSetAsync()).AsQueryable();

        // Equals on the key is translated by EF Core into a key comparison in the query.
        return await queryable.FirstOrDefaultAsync(e => e.Id.Equals(id));
    }

    /// <summary>
    /// 根据ID删除实体（带自动保存参数）
    /// </summary>
    public virtual async Task DeleteAsync(TKey id, bool autoSave = false)
    {
        // Details are not loaded because the entity only needs to exist to be deleted.
        var entity = await FindAsync(id, false);
        if (entity == null)
        {
            return;
        }

        // Passing the entity selects the inherited entity-based overload, not this ID overload.
        await DeleteAsync(entity, autoSave);
    }

    /// <summary>
    /// 根据ID集合批量删除实体
    /// </summary>
    public virtual async Task DeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false){
    var dbSet = await GetDbSetAsync();
    // ids.Contains becomes an IN filter, so one query loads every matching entity; IDs with no row
    // are simply absent from the result.
    var entities = await dbSet
        .Where(x => ids.Contains(x.Id))
        .ToListAsync();
    // Called even when no entity matched, with an empty list.
    await DeleteManyAsync(entities, autoSave);
}

    /// <summary>
    /// 根据ID硬删除实体
    /// </summary>
    public virtual async Task HardDeleteAsync(TKey id, bool autoSave = false)
    {
        // Mirrors DeleteAsync by ID: a missing ID is a no-op, and otherwise the inherited
        // hard-delete overload is used.
        var entity = await FindAsync(id, false);
        if (entity == null)
        {
            return;
        }

        await HardDeleteAsync(entity, autoSave);
    }

    /// <summary>
    /// 根据ID集合批量硬删除实体
    /// </summary>
    public virtual async Task HardDeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false)
    {
        var dbSet = await GetDbSetAsync();
        // Same single IN query as DeleteManyAsync, so unmatched IDs are ignored.
        var entities = await dbSet.Where(x => ids.Contains(x.Id)).ToListAsync();
        await HardDeleteManyAsync(entities, autoSave);
    }
}
