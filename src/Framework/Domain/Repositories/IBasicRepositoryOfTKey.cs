using EasilyFramework.Domain.Entities;

namespace EasilyFramework.Domain.Repositories;

/// <summary>
/// 基础仓储（支持按主键删除）
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
/// <typeparam name="TKey">主键类型</typeparam>
public interface IBasicRepository<TEntity, TKey> : IBasicRepository<TEntity>, IReadOnlyRepository<TEntity, TKey>
    where TEntity : class, IEntity<TKey>
{
    /// <summary>
    /// 根据ID删除实体；未知ID不做任何事
    /// </summary>
    Task DeleteAsync(TKey id, bool autoSave = false);

    /// <summary>
    /// 根据ID集合批量删除实体
    /// </summary>
    Task DeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false);

    /// <summary>
    /// 根据ID硬删除实体
    /// </summary>
    Task HardDeleteAsync(TKey id, bool autoSave = false);

    /// <summary>
    /// 根据ID集合批量硬删除实体
    /// </summary>
    Task HardDeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false);
}
