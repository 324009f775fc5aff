namespace EasilyFramework.Domain.Entities;

/// <summary>
/// An entity whose stamp guards updates against stale copies.
/// </summary>
public interface IHasConcurrencyStamp
{
    string ConcurrencyStamp { get; set; }
}
