using EasilyFramework.Core.DataFiltering;
using EasilyFramework.Core.MultiTenancy;
using EasilyFramework.Core.Security;
using EasilyFramework.Core.Time;

namespace BackEnd.Tests;

/// <summary>
/// The caller's own user, tenant, clock and data filter, each settable by a test.
/// </summary>
public class TestCaller : ICurrentUser, ICurrentTenant, IClock, IDataFilter
{
    public string? UserId { get; set; }
    public Guid? TenantId { get; set; }
    public DateTime? FixedNow { get; set; }
    public HashSet<Type> DisabledFilters { get; } = new();

    string? ICurrentUser.Id => UserId;
    Guid? ICurrentTenant.Id => TenantId;
    DateTime IClock.Now => FixedNow ?? DateTime.Now;

    public bool IsEnabled<TFilter>() => !DisabledFilters.Contains(typeof(TFilter));
}
