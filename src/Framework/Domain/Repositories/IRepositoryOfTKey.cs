using EasilyFramework.Domain.Entities;

namespace EasilyFramework.Domain.Repositories;

/// <summary>
/// 通用仓储（支持自定义主键类型）
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
/// <typeparam name="TKey">主键类型</typeparam>
public interface IRepository<TEntity, TKey> : IRepository<TEntity>, IBasicRepository<TEntity, TKey>
    where TEntity : class, IEntity<TKey>
{
}
