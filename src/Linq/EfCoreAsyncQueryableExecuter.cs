/*
 * Adapts the IAsyncQueryableExecuter contract to EF Core's asynchronous LINQ operators: each
 * method passes the given IQueryable and cancellation token straight to the matching EF Core
 * extension and awaits its result. The class has no instance fields, so the single shared Instance
 * can serve all callers. The queryable must come from an EF Core provider, since EF Core's async
 * extensions throw InvalidOperationException for other query providers.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace EasilyFramework.EntityFrameworkCore.Linq;

/// <summary>
/// EF Core 异步查询执行器（实现接口）
/// </summary>
public class EfCoreAsyncQueryableExecuter : IAsyncQueryableExecuter
{
    /// <summary>
    /// 单例实例
    /// </summary>
    public static EfCoreAsyncQueryableExecuter Instance { get; } = new();

    #region 实现IAsyncQueryableExecuter接口

    public async Task<TEntity?> FirstOrDefaultAsync<TEntity>(
        IQueryable<TEntity> queryable,
        CancellationToken cancellationToken = default)
    {
        // Yields default (null for reference types) when the query has no rows.
        return await queryable.FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<List<TEntity>> ToListAsync<TEntity>(
        IQueryable<TEntity> queryable,
        CancellationToken cancellationToken = default)
    {
        return await queryable.ToListAsync(cancellationToken);
    }

    public async Task<int> CountAsync<TEntity>(
        IQueryable<TEntity> queryable,
        CancellationToken cancellationToken = default)
    {
        return await queryable.CountAsync(cancellationToken);
    }

    /// <summary>
    /// Returns a 64-bit count, for row counts that can exceed int's range.
    /// </summary>
    public async Task<long> LongCountAsync<TEntity>(
        IQueryable<TEntity> queryable,
        CancellationToken cancellationToken = default)
    {
        return await queryable.LongCountAsync(cancellationToken);
    }

    public async Task<bool> AnyAsync<TEntity>(
        IQueryable<TEntity> queryable,
        CancellationToken cancellationToken = default)
    {
        return await queryable.AnyAsync(cancellationToken);
    }

    public async Task<bool> AnyAsync<TEntity>(
        IQueryable<TEntity> queryable,
        Expression<Func<TEntity, bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        // The predicate is passed through as an expression tree, so EF Core can translate it into
        // the query.
        return await queryable.AnyAsync(predicate, cancellationToken);
    }

    public async Task<TEntity> SingleAsync<TEntity>(
        IQueryable<TEntity> queryable,
        CancellationToken cancellationToken = default)
    {
        // Throws InvalidOperationException when the query yields zero rows or more than one row.
        return await queryable.SingleAsync(cancellationToken);
    }

    public async Task<TEntity?> SingleOrDefaultAsync<TEntity>(
        IQueryable<TEntity> queryable,
        CancellationToken cancellationToken = default)
    {
        // Returns default on zero rows but still throws when more than one row matches.
        return await queryable.SingleOrDefaultAsync(cancellationToken);
    }

    #endregion
}
