namespace EasilyFramework.Core.MultiTenancy;

/// <summary>
/// The tenant of the current request or flow.
/// </summary>
public interface ICurrentTenant
{
    /// <summary>
    /// Null when no tenant is current.
    /// </summary>
    Guid? Id { get; }
}
