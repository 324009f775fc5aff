using System;
using System.Data;
using System.Threading.Tasks;
using EasilyFramework.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using EasilyFramework.EntityFrameworkCore.ReadWriteSplitting;

namespace EasilyFramework.EntityFrameworkCore.Uow;

/// <summary>
/// 上下文提供器的默认实现。
/// 它会感知当前的 UnitOfWork。如果在 UnitOfWork 中，它会自动管理物理连接的事务并缓存上下文实例。
/// 支持读写分离。
/// </summary>
public class UnitOfWorkDbContextProvider<TDbContext> : IEfCoreDbContextProvider<TDbContext>
    where TDbContext : DbContext
{
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IServiceProvider _serviceProvider;
    private readonly IEfCoreConnectionStringResolver _connectionStringResolver;

    public UnitOfWorkDbContextProvider(
        IUnitOfWorkManager unitOfWorkManager,
        IServiceProvider serviceProvider,
        IEfCoreConnectionStringResolver connectionStringResolver = null)
    {
        _unitOfWorkManager = unitOfWorkManager;
        _serviceProvider = serviceProvider;
        _connectionStringResolver = connectionStringResolver;
    }

    public async Task<TDbContext> GetDbContextAsync(bool isReadOnly = false)
    {
        var uow = _unitOfWorkManager.Current;
        
        // 如果没有运行在 UOW 中，则直接创建 DbContext
        if (uow == null)
        {
            return CreateDbContext(isReadOnly);
        }

        // 如果是只读且工作单元开启了事务，为防死锁强制使用主库
        var targetReadOnly = isReadOnly && !uow.Options.IsTransactional;

        // 如果能在 UOW 中找到现存的 DbContext，直接返回
        var dbApiKey = GetDbContextKey(targetReadOnly);
        // The key depends on the context type and read-only flag, so each pair gets one context
        // per unit of work, reused across calls.
        if (uow.FindDatabaseApi(dbApiKey) is EfCoreDatabaseApi existingDatabaseApi)
        {
            return (TDbContext)existingDatabaseApi.DbContext;
        }

        // 新建一个 DbContext 实例
        var dbContext = CreateDbContext(targetReadOnly);
        IDbContextTransaction transaction = null;

        // 如果 UOW 是事务型，按其隔离级别（默认 ReadCommitted）开启事务
        if (uow.Options.IsTransactional)
        {
            // The transaction begins when the context is first created, so only contexts obtained
            // through this provider take part in the unit's transaction.
            transaction = await dbContext.Database.BeginTransactionAsync(
                uow.Options.IsolationLevel ?? IsolationLevel.ReadCommitted);
        }

        // 将其注入 UOW 并在 UOW 生命周期结束时处理提交/回滚
        uow.AddDatabaseApi(dbApiKey, new EfCoreDatabaseApi(dbContext, transaction));

        return dbContext;
    }

    private TDbContext CreateDbContext(bool isReadOnly)
    {
        // 如果启用了读写分离，解析对应的连接字符串
        if (_connectionStringResolver != null && _connectionStringResolver.IsEnabled())
        {
            // Each context is then one of its own, made with the container's options and
            // dependencies, and pointed at the master or a replica before it opens a connection.
            var connectionString = !isReadOnly 
                ? _connectionStringResolver.GetMasterConnectionString() 
                : _connectionStringResolver.GetSlaveConnectionString();
            
            var dbContext = ActivatorUtilities.CreateInstance<TDbContext>(_serviceProvider);
            dbContext.Database.SetConnectionString(connectionString);
            if (isReadOnly && (_serviceProvider.GetService<EfCoreReadWriteSplittingOptions>()?.AutoNoTrackingForReadOnly ?? true))
            {
                dbContext.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
            }

            return dbContext;
        }

        // Without splitting this returns the container's lifetime-scoped instance, so the read-only
        // and master keys may end up sharing the same DbContext object.
        return _serviceProvider.GetRequiredService<TDbContext>();
    }

    private string GetDbContextKey(bool isReadOnly)
    {
        var typeName = typeof(TDbContext).FullName ?? typeof(TDbContext).Name;
        // For example, MyApp.AppDbContext becomes "MyApp.AppDbContext:ReadOnly".
        return isReadOnly ? $"{typeName}:ReadOnly" : typeName;
    }
}
