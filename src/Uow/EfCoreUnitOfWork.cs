/*
 * Drives the EF Core contexts registered in a unit of work. Each EfCoreDatabaseApi added is
 * remembered in order. Completing saves every context and then commits each open transaction, and
 * rollback undoes those transactions.
 */
using EasilyFramework.Uow;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EasilyFramework.EntityFrameworkCore.Uow;

public class EfCoreUnitOfWork : UnitOfWorkBase
{
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Only EF Core APIs are kept here, while other IDatabaseApi kinds go to the base alone; saves
    /// and commits follow the order of addition.
    /// </summary>
    private readonly List<EfCoreDatabaseApi> _activeApis = new List<EfCoreDatabaseApi>();

    public EfCoreUnitOfWork(IServiceProvider serviceProvider, UnitOfWorkOptions options = null)
        : base(options ?? new UnitOfWorkOptions(), null)
    {
        _serviceProvider = serviceProvider;
    }

    public override void AddDatabaseApi(string key, IDatabaseApi databaseApi)
    {
        base.AddDatabaseApi(key, databaseApi);
        if (databaseApi is EfCoreDatabaseApi efApi)
        {
            _activeApis.Add(efApi);
        }
    }

    protected override async Task SaveChangesInternalAsync(CancellationToken cancellationToken)
    {
        // 遍历所有已加入的 EF Core 数据库 API 并在对应的 DbContext 上调用 SaveChangesAsync
        foreach (var efApi in _activeApis)
        {
            await efApi.DbContext.SaveChangesAsync(cancellationToken);
        }
    }

    protected override async Task CommitTransactionAsync(CancellationToken cancellationToken)
    {
        // 遍历所有已加入的 EF Core 数据库 API 并提交事务
        foreach (var efApi in _activeApis)
        {
            // Non-transactional units have null transactions, and their changes were already
            // persisted by SaveChanges.
            if (efApi.DbTransaction != null)
            {
                await efApi.DbTransaction.CommitAsync(cancellationToken);
            }
        }
    }

    protected override async Task CompleteInternalAsync(CancellationToken cancellationToken)
    {
        // All contexts are saved before any transaction commits, so a failed save leaves every
        // transaction uncommitted.
        await SaveChangesInternalAsync(cancellationToken);
        await CommitTransactionAsync(cancellationToken);
    }

    protected override async Task RollbackInternalAsync(CancellationToken cancellationToken)
    {
        foreach (var efApi in _activeApis)
        {
            if (efApi.DbTransaction != null)
            {
                await efApi.DbTransaction.RollbackAsync(cancellationToken);
            }
        }
    }

    protected override void RollbackInternalSync()
    {
        foreach (var efApi in _activeApis)
        {
            // Each rollback error is swallowed so that one failing transaction does not stop the
            // rest from rolling back.
            try
            {
                efApi.DbTransaction?.Rollback();
            }
            catch
            {
            }
        }
    }
}
