namespace EasilyFramework.Core.MultiTenancy;

/// <summary>
/// An entity that belongs to a tenant.
/// </summary>
public interface IMultiTenant
{
    Guid? TenantId { get; set; }
}
