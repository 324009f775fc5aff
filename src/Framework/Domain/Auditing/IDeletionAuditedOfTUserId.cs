namespace EasilyFramework.Domain.Auditing;

/// <summary>
/// A soft-deleted entity that records when and by whom it was deleted.
/// </summary>
/// <typeparam name="TUserId">用户 ID 类型（string、Guid 或 Guid?）</typeparam>
public interface IDeletionAudited<TUserId> : IDeletionAudited
{
    TUserId DeleterId { get; set; }
}
