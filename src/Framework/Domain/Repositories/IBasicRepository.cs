using EasilyFramework.Domain.Entities;

namespace EasilyFramework.Domain.Repositories;

/// <summary>
/// 基础仓储：在只读仓储之上增加写入操作。
/// With autoSave false, a write waits for the next save of the context, which a unit of work makes.
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
public interface IBasicRepository<TEntity> : IReadOnlyRepository<TEntity>
    where TEntity : class, IEntity
{
    Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false);

    Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);

    Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false);

    Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);

    /// <summary>
    /// Deletes the entity; an ISoftDelete entity keeps its row and is marked as deleted.
    /// </summary>
    Task DeleteAsync(TEntity entity, bool autoSave = false);

    /// <summary>
    /// Deletes the entities; ISoftDelete entities keep their rows and are marked as deleted.
    /// </summary>
    Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);

    /// <summary>
    /// Removes the row, even for an ISoftDelete entity.
    /// </summary>
    Task HardDeleteAsync(TEntity entity, bool autoSave = false);

    /// <summary>
    /// Removes the rows, even for ISoftDelete entities.
    /// </summary>
    Task HardDeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);
}
