using EasilyFramework.Core.MultiTenancy;
using EasilyFramework.Domain.Entities;

namespace BackEnd.Tests;

/// <summary>
/// A multi-tenant author that is never soft-deleted: only the tenant filter applies.
/// </summary>
public class Author : IEntity<Guid>, IMultiTenant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public Guid? TenantId { get; set; }
}
