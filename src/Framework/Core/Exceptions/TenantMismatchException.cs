namespace EasilyFramework.Core.Exceptions;

/// <summary>
/// Thrown when an entity belongs to a tenant other than the current one.
/// </summary>
public class TenantMismatchException : Exception
{
    public TenantMismatchException(Guid? currentTenantId, Guid? entityTenantId)
        : base($"The entity belongs to tenant '{entityTenantId}', but the current tenant is '{currentTenantId}'.")
    {
    }
}
