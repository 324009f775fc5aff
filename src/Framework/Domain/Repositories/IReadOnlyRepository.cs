using System.Linq.Expressions;
using EasilyFramework.Domain.Entities;
using EasilyFramework.Domain.Shared.Dtos;
using EasilyFramework.Domain.Specifications;

namespace EasilyFramework.Domain.Repositories;

/// <summary>
/// 只读仓储：查询、计数、分页与规约查询。
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
public interface IReadOnlyRepository<TEntity>
    where TEntity : class, IEntity
{
    /// <summary>
    /// Gets a query over the entity set, with the global filters applied.
    /// </summary>
    Task<IQueryable<TEntity>> GetQueryableAsync();

    /// <summary>
    /// Counts every entity that the global filters let through.
    /// </summary>
    Task<long> GetCountAsync();

    /// <summary>
    /// Gets every entity.
    /// </summary>
    Task<List<TEntity>> GetListAsync(bool includeDetails = false);

    /// <summary>
    /// Gets the entities that match the predicate.
    /// </summary>
    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false);

    /// <summary>
    /// Gets one page, sorted by a text such as "Title desc", with the total count.
    /// </summary>
    Task<PagedResultDto<TEntity>> GetPagedListAsync(int skipCount, int maxResultCount, string? sorting = null,
        bool includeDetails = false);

    /// <summary>
    /// Gets one page of the entities that match the predicate, with their total count.
    /// </summary>
    Task<PagedResultDto<TEntity>> GetPagedListAsync(Expression<Func<TEntity, bool>> predicate, int skipCount,
        int maxResultCount, string? sorting = null, bool includeDetails = false);

    /// <summary>
    /// Gets the entities that satisfy the specification.
    /// </summary>
    Task<List<TEntity>> GetListAsync(ISpecification<TEntity> specification, bool includeDetails = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the first entity that satisfies the specification, or null.
    /// </summary>
    Task<TEntity?> FirstOrDefaultAsync(ISpecification<TEntity> specification, bool includeDetails = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts the entities that satisfy the specification.
    /// </summary>
    Task<long> CountAsync(ISpecification<TEntity> specification, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tells whether any entity satisfies the specification.
    /// </summary>
    Task<bool> AnyAsync(ISpecification<TEntity> specification, CancellationToken cancellationToken = default);
}
