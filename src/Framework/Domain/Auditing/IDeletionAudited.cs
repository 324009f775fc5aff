namespace EasilyFramework.Domain.Auditing;

/// <summary>
/// A soft-deleted entity that records when it was deleted.
/// </summary>
public interface IDeletionAudited
{
    DateTime? DeletionTime { get; set; }
}
