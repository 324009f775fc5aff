using EasilyFramework.Domain.Entities;

namespace EasilyFramework.Domain.Repositories;

/// <summary>
/// 只读仓储（支持按主键读取）
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
/// <typeparam name="TKey">主键类型</typeparam>
public interface IReadOnlyRepository<TEntity, TKey> : IReadOnlyRepository<TEntity>
    where TEntity : class, IEntity<TKey>
{
    /// <summary>
    /// 根据ID获取实体
    /// </summary>
    Task<TEntity> GetAsync(TKey id, bool includeDetails = true);

    /// <summary>
    /// 根据ID查找实体，未找到返回null
    /// </summary>
    Task<TEntity?> FindAsync(TKey id, bool includeDetails = true);
}
