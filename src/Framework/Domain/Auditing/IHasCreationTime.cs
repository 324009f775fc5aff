namespace EasilyFramework.Domain.Auditing;

/// <summary>
/// An entity that records when it was created.
/// </summary>
public interface IHasCreationTime
{
    DateTime CreationTime { get; set; }
}
