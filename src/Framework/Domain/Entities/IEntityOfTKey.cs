namespace EasilyFramework.Domain.Entities;

/// <summary>
/// A domain entity with a single primary key.
/// </summary>
/// <typeparam name="TKey">主键类型</typeparam>
public interface IEntity<TKey> : IEntity
{
    TKey Id { get; }
}
