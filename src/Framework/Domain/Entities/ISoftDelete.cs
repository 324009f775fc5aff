namespace EasilyFramework.Domain.Entities;

/// <summary>
/// An entity that is marked as deleted instead of being removed.
/// </summary>
public interface ISoftDelete
{
    bool IsDeleted { get; set; }
}
