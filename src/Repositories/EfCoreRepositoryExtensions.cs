/*
 * Helpers on EfCoreRepository that first await the repository's queryable and then compose on it.
 * AsReadOnlyQueryableAsync returns that queryable unchanged, and SelectAsync adds an optional
 * filter and a projection before running the query.
 */
using System.Linq.Expressions;
using EasilyFramework.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace EasilyFramework.EntityFrameworkCore.Repositories;

/// <summary>
/// EfCoreRepository 扩展方法
/// </summary>
public static class EfCoreRepositoryExtensions
{
    /// <summary>
    /// 获取只读查询（异步版，自动调用异步方法并提取IQueryable）
    /// </summary>
    public static async Task<IQueryable<TEntity>> AsReadOnlyQueryableAsync<TDbContext, TEntity>(
        this EfCoreRepository<TDbContext, TEntity> repository)
        where TDbContext : DbContext
        where TEntity : class, IEntity
    {
        // No tracking change is applied here; the query behaves exactly like the one
        // GetQueryableAsync returns.
        return await repository.GetQueryableAsync();
    }

    /// <summary>
    /// 异步查询并选择特定列
    /// </summary>
    public static async Task<List<TResult>> SelectAsync<TDbContext, TEntity, TResult>(
        this EfCoreRepository<TDbContext, TEntity> repository,
        Expression<Func<TEntity, TResult>> selector,
        Expression<Func<TEntity, bool>>? predicate = null)
        where TDbContext : DbContext
        where TEntity : class, IEntity
    {
        // 先异步获取IQueryable，再操作
        var queryable = await repository.GetQueryableAsync();
        
        // A null predicate leaves the query unfiltered, so every row is projected.
        if (predicate != null)
        {
            queryable = queryable.Where(predicate);
        }
        
        // The filter is applied before the projection, so the predicate sees the whole entity
        // while the result holds only the selected shape.
        return await queryable.Select(selector).ToListAsync();
    }
}
