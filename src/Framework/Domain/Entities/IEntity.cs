namespace EasilyFramework.Domain.Entities;

/// <summary>
/// Marks a domain entity.
/// </summary>
public interface IEntity
{
}
