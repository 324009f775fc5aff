namespace EasilyFramework.Domain.Auditing;

/// <summary>
/// An entity that records when it was last modified.
/// </summary>
public interface IHasModificationTime
{
    DateTime? LastModificationTime { get; set; }
}
