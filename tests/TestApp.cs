/*
 * Builds one service provider per test. TestCaller is registered as the current user, tenant,
 * clock and data filter, and TestDbContext runs on a newly named SQLite file whose schema is
 * created at once. InScope gives each piece of work its own scope and context, like separate
 * requests. Insert saves through the repository at once, and AllRows reads past the filters
 * without tracking. Dispose releases the provider and the pooled connections.
 */
using EasilyFramework.Core.DataFiltering;
using EasilyFramework.Core.MultiTenancy;
using EasilyFramework.Core.Security;
using EasilyFramework.Core.Time;
using EasilyFramework.Domain.Entities;
using EasilyFramework.Domain.Repositories;
using EasilyFramework.EntityFrameworkCore.Extensions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace BackEnd.Tests;

/// <summary>
/// An application registered with AddEasilyDbContext on a SQLite file of its own.
/// </summary>
public sealed class TestApp : IDisposable
{
    public TestCaller Caller { get; } = new();
    public MultiTenancyOptions MultiTenancy { get; } = new();
    public string ConnectionString { get; } = NewDatabase();
    public ServiceProvider Services { get; }

    /// <summary>
    /// configure runs after the default registrations, so a test can replace any of them before the
    /// provider is built.
    /// </summary>
    public TestApp(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<ICurrentUser>(Caller);
        services.AddSingleton<ICurrentTenant>(Caller);
        services.AddSingleton<IClock>(Caller);
        services.AddSingleton<IDataFilter>(Caller);
        services.AddSingleton(Options.Create(MultiTenancy));
        services.AddEasilyDbContext<TestDbContext>(o => o.UseSqlite(ConnectionString));
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
        using var scope = Services.CreateScope();
        // The schema is created from the model in a throwaway scope, so each test starts on empty
        // tables.
        scope.ServiceProvider.GetRequiredService<TestDbContext>().Database.EnsureCreated();
    }

    /// <summary>
    /// A new GUID in the file name gives each TestApp a database of its own.
    /// </summary>
    public static string NewDatabase() =>
        $"Data Source={Path.Combine(Path.GetTempPath(), $"backend-tests-{Guid.NewGuid():N}.db")}";

    /// <summary>
    /// Runs the action in a new scope, as one request of the application would.
    /// </summary>
    public async Task<T> InScope<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>
    /// The non-generic form reuses the generic one by returning a placeholder true.
    /// </summary>
    public async Task InScope(Func<IServiceProvider, Task> action) =>
        await InScope(async sp => { await action(sp); return true; });

    public Task Insert<TEntity>(params TEntity[] entities) where TEntity : class, IEntity =>
        InScope(sp => sp.GetRequiredService<IRepository<TEntity>>().InsertManyAsync(entities, autoSave: true));

    /// <summary>
    /// Every row of the entity's table, with the query filters ignored.
    /// </summary>
    public Task<List<TEntity>> AllRows<TEntity>() where TEntity : class =>
        InScope(sp => sp.GetRequiredService<TestDbContext>().Set<TEntity>().IgnoreQueryFilters().AsNoTracking().ToListAsync());

    public void Dispose()
    {
        Services.Dispose();
        // Clearing the pools closes the pooled connections that would otherwise keep the database
        // file open.
        SqliteConnection.ClearAllPools();
    }
}
