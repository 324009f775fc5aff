namespace EasilyFramework.Domain.Auditing;

/// <summary>
/// An entity that records who last modified it.
/// </summary>
/// <typeparam name="TUserId">用户 ID 类型（string、Guid 或 Guid?）</typeparam>
public interface IMayHaveModifier<TUserId>
{
    TUserId LastModifierId { get; set; }
}
