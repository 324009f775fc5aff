/*
 * A soft-deletable test record carrying every creation, modification and deletion audit field,
 * with user ids of the type argument so the tests can cover string, Guid, Guid? and long ids.
 */
using EasilyFramework.Domain.Auditing;
using EasilyFramework.Domain.Entities;

namespace BackEnd.Tests;

/// <summary>
/// A fully audited, soft-deletable record whose user ids are of type TUserId.
/// </summary>
public class AuditRecord<TUserId> : IEntity<int>, ISoftDelete, IHasCreationTime, IMayHaveCreator<TUserId>,
    IHasModificationTime, IMayHaveModifier<TUserId>, IDeletionAudited<TUserId>
{
    public int Id { get; set; }
    public string Note { get; set; } = "";
    public bool IsDeleted { get; set; }
    public DateTime CreationTime { get; set; }
    /// <summary>
    /// Starts at the type's default: null for string and Guid?, Guid.Empty for Guid.
    /// </summary>
    public TUserId CreatorId { get; set; } = default!;
    public DateTime? LastModificationTime { get; set; }
    public TUserId LastModifierId { get; set; } = default!;
    public DateTime? DeletionTime { get; set; }
    public TUserId DeleterId { get; set; } = default!;
}
