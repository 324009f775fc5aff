using EasilyFramework.EntityFrameworkCore.Repositories;
using EasilyFramework.EntityFrameworkCore.Uow;
using EasilyFramework.EntityFrameworkCore;
using EasilyFramework.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Reflection;
using EasilyFramework.Domain.Repositories;
using EasilyFramework.Domain.Entities;

namespace EasilyFramework.EntityFrameworkCore.Extensions;

/// <summary>
/// Extension methods for setting up Easily Framework EF Core services in an IServiceCollection.
/// </summary>
public static class EasilyEntityFrameworkCoreServiceCollectionExtensions
{
    /// <summary>
    /// Adds the DbContext to the service collection and configures the repository factory.
    /// </summary>
    /// <typeparam name="TDbContext">The type of the DbContext.</typeparam>
    /// <param name="services">The service collection.</param>
    /// <param name="optionsAction">An action to configure the DbContext options.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddEasilyDbContext<TDbContext>(
        this IServiceCollection services,
        Action<DbContextOptionsBuilder>? optionsAction = null)
        where TDbContext : DbContext
    {
        // AddDbContext registers the context as scoped by default, so every repository and
        // provider resolved within one scope shares the same context instance.
        services.AddDbContext<TDbContext>(optionsAction);
        
        // Register the generic DbContext provider
        services.TryAddTransient(typeof(IEfCoreDbContextProvider<TDbContext>), typeof(UnitOfWorkDbContextProvider<TDbContext>));
        
        // TryAdd leaves any earlier registration in place, so an application can register its own
        // unit of work before calling this method and keep it.
        services.TryAddTransient<IUnitOfWork, EfCoreUnitOfWork>();
        services.TryAddScoped<IUnitOfWorkManager, UnitOfWorkManager>();

        // Only public DbSet properties are scanned; entities configured solely in OnModelCreating
        // get no repository registrations.
        var entityTypes = typeof(TDbContext).GetProperties()
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .Select(p => p.PropertyType.GetGenericArguments()[0])
            .ToList();

        // If the same entity appears twice, the later TryAdd calls do nothing, so the first
        // registration is kept.
        foreach (var entityType in entityTypes)
        {
            var repositoryInterface = typeof(IRepository<>).MakeGenericType(entityType);
            var repositoryImplementation = typeof(EfCoreRepository<,>).MakeGenericType(typeof(TDbContext), entityType);
            
            // The read-only and basic interfaces map to the same implementation type, but each
            // resolution creates a new transient instance.
            services.TryAddTransient(repositoryInterface, repositoryImplementation);
            
            // Register read-only and basic repository interfaces as well
            services.TryAddTransient(typeof(IReadOnlyRepository<>).MakeGenericType(entityType), repositoryImplementation);
            services.TryAddTransient(typeof(IBasicRepository<>).MakeGenericType(entityType), repositoryImplementation);

            // Register keyed repositories if the entity implements IEntity<TKey>
            var entityInterface = entityType.GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>));

            // Entities without IEntity<TKey> get only the single-argument repository interfaces.
            if (entityInterface != null)
            {
                // FirstOrDefault takes the first matching interface, so an entity implementing
                // IEntity<> with two key types gets keyed repositories for only one of them.
                var keyType = entityInterface.GetGenericArguments()[0];
                var repositoryIdInterface = typeof(IRepository<,>).MakeGenericType(entityType, keyType);
                var repositoryIdImplementation = typeof(EfCoreRepository<,,>).MakeGenericType(typeof(TDbContext), entityType, keyType);

                services.TryAddTransient(repositoryIdInterface, repositoryIdImplementation);
                services.TryAddTransient(typeof(IReadOnlyRepository<,>).MakeGenericType(entityType, keyType), repositoryIdImplementation);
                services.TryAddTransient(typeof(IBasicRepository<,>).MakeGenericType(entityType, keyType), repositoryIdImplementation);
            }
        }

        return services;
    }
}
