/*
 * A test book that is soft-deletable, tenant-owned, stamped for concurrency and deletion-audited
 * with string user ids, so both global filters and the tenant checks apply to it; it can point to
 * an Author.
 */
using EasilyFramework.Core.MultiTenancy;
using EasilyFramework.Domain.Auditing;
using EasilyFramework.Domain.Entities;

namespace BackEnd.Tests;

/// <summary>
/// A soft-deletable, multi-tenant book with a concurrency stamp: the combined filter applies.
/// </summary>
public class Book : IEntity<Guid>, ISoftDelete, IMultiTenant, IHasConcurrencyStamp, IDeletionAudited<string?>
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    public int Price { get; set; }
    public Guid? AuthorId { get; set; }
    public Author? Author { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? TenantId { get; set; }
    public string ConcurrencyStamp { get; set; } = "";
    public DateTime? DeletionTime { get; set; }
    public string? DeleterId { get; set; }
}
