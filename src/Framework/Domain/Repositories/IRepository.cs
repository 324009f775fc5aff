using EasilyFramework.Domain.Entities;

namespace EasilyFramework.Domain.Repositories;

/// <summary>
/// 通用仓储：读取与写入。
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
public interface IRepository<TEntity> : IBasicRepository<TEntity>
    where TEntity : class, IEntity
{
}
