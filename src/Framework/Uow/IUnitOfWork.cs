namespace EasilyFramework.Uow;

/// <summary>
/// 工作单元：收集参与的数据库，完成时一并保存并提交。
/// Disposing it before it completes or rolls back rolls it back.
/// </summary>
public interface IUnitOfWork : IDisposable
{
    UnitOfWorkOptions Options { get; }

    /// <summary>
    /// Raised once, when the unit is disposed.
    /// </summary>
    event EventHandler? Disposed;

    /// <summary>
    /// Returns the database API added under the key, or null.
    /// </summary>
    IDatabaseApi? FindDatabaseApi(string key);

    void AddDatabaseApi(string key, IDatabaseApi databaseApi);

    /// <summary>
    /// Saves every database and commits their transactions.
    /// </summary>
    Task CompleteAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Rolls back the transactions of every database.
    /// </summary>
    Task RollbackAsync(CancellationToken cancellationToken = default);
}
