/*
 * Declares awaitable terminal operations that run an already composed IQueryable and return its
 * first, single, counted, existence or full-list result, each with an optional cancellation token.
 */
using System.Linq.Expressions;

namespace EasilyFramework.EntityFrameworkCore.Linq;

public interface IAsyncQueryableExecuter
{
    /// <summary>
    /// The nullable result stands for an empty sequence.
    /// </summary>
    Task<TEntity?> FirstOrDefaultAsync<TEntity>(IQueryable<TEntity> queryable, CancellationToken cancellationToken = default);
    Task<List<TEntity>> ToListAsync<TEntity>(IQueryable<TEntity> queryable, CancellationToken cancellationToken = default);
    
    Task<int> CountAsync<TEntity>(IQueryable<TEntity> queryable, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Use this instead of CountAsync when the count may exceed the int range.
    /// </summary>
    Task<long> LongCountAsync<TEntity>(IQueryable<TEntity> queryable, CancellationToken cancellationToken = default);

    Task<bool> AnyAsync<TEntity>(IQueryable<TEntity> queryable, CancellationToken cancellationToken = default);

    /// <summary>
    /// Taking an expression tree rather than a delegate lets the condition stay part of the query
    /// itself.
    /// </summary>
    Task<bool> AnyAsync<TEntity>(
        IQueryable<TEntity> queryable, 
        Expression<Func<TEntity, bool>> predicate, 
        CancellationToken cancellationToken = default);

    Task<TEntity> SingleAsync<TEntity>(IQueryable<TEntity> queryable, CancellationToken cancellationToken = default);

    Task<TEntity?> SingleOrDefaultAsync<TEntity>(IQueryable<TEntity> queryable, CancellationToken cancellationToken = default);
}
