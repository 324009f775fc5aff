namespace EasilyFramework.EntityFrameworkCore.ReadWriteSplitting;

/// <summary>
/// Supplies separate write and read connection strings when read/write splitting is on.
/// </summary>
public interface IEfCoreConnectionStringResolver
{
    /// <summary>
    /// Gets the connection string for the Master database (Write-capable).
    /// </summary>
    string GetMasterConnectionString();

    /// <summary>
    /// Gets the connection string for the Slave database (Read-only).
    /// </summary>
    string GetSlaveConnectionString();

    /// <summary>
    /// Checks if Read-Write splitting is enabled.
    /// </summary>
    bool IsEnabled();
}
