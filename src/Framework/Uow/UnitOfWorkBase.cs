/*
 * Keeps a unit of work's options and its databases by key, and tracks whether it completed or
 * rolled back, so that Dispose rolls back an unfinished unit exactly once through the derived
 * class's synchronous rollback before raising Disposed. Saving, committing and rolling back
 * themselves are left to derived classes.
 */
using Microsoft.Extensions.Logging;

namespace EasilyFramework.Uow;

/// <summary>
/// 工作单元基类：保存选项和按键登记的数据库 API，把完成、回滚交给派生类实现。
/// </summary>
public abstract class UnitOfWorkBase : IUnitOfWork
{
    /// <summary>
    /// Keys are unique: Dictionary.Add throws when the same key is added twice.
    /// </summary>
    private readonly Dictionary<string, IDatabaseApi> _databaseApis = new();
    private readonly ILogger? _logger;
    private bool _isCompleted;
    private bool _isRolledBack;
    private bool _isDisposed;

    public UnitOfWorkOptions Options { get; }

    public event EventHandler? Disposed;

    /// <param name="options">工作单元选项</param>
    /// <param name="logger">Optional; with null nothing is logged.</param>
    protected UnitOfWorkBase(UnitOfWorkOptions options, ILogger? logger)
    {
        Options = options;
        _logger = logger;
    }

    public IDatabaseApi? FindDatabaseApi(string key)
    {
        return _databaseApis.GetValueOrDefault(key);
    }

    public virtual void AddDatabaseApi(string key, IDatabaseApi databaseApi)
    {
        _databaseApis.Add(key, databaseApi);
    }

    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        // The flag is set only after the derived completion returns, so a completion that throws
        // leaves the unit to be rolled back on dispose.
        await CompleteInternalAsync(cancellationToken);
        _isCompleted = true;
    }

    public async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        // Marked before rolling back, so Dispose does not roll back again even if this rollback
        // throws.
        _isRolledBack = true;
        await RollbackInternalAsync(cancellationToken);
    }

    public void Dispose()
    {
        // A second Dispose returns here, so Disposed is raised only once.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        // A unit that neither completed nor rolled back, for example because an exception left
        // its scope, is rolled back so that nothing of it is written.
        if (!_isCompleted && !_isRolledBack)
        {
            _logger?.LogDebug("The unit of work was disposed without completing; rolling it back.");
            RollbackInternalSync();
        }

        Disposed?.Invoke(this, EventArgs.Empty);
    }

    protected abstract Task SaveChangesInternalAsync(CancellationToken cancellationToken);

    protected abstract Task CommitTransactionAsync(CancellationToken cancellationToken);

    protected abstract Task CompleteInternalAsync(CancellationToken cancellationToken);

    protected abstract Task RollbackInternalAsync(CancellationToken cancellationToken);

    protected abstract void RollbackInternalSync();
}
