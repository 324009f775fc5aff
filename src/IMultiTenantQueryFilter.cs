/*
 * Exposes whether tenant filtering is on and which optional tenant id applies.
 */
namespace EasilyFramework.EntityFrameworkCore;

public interface IMultiTenantQueryFilter
{
    bool IsMultiTenantFilterEnabled { get; }
    Guid? CurrentTenantId { get; }
}
