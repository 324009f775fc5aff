using System;
using Autofac;
using Autofac.Core;
using Autofac.Extensions.DependencyInjection;
using EasilyFramework.Domain.Repositories;
using EasilyFramework.EntityFrameworkCore.Extensions;
using EasilyFramework.EntityFrameworkCore.Linq;
using EasilyFramework.EntityFrameworkCore.Repositories;
using EasilyFramework.EntityFrameworkCore.Uow;
using EasilyFramework.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EasilyFramework.EntityFrameworkCore;

public static class EntityFrameworkCoreContainerBuilderExtensions
{
    /// <summary>
    /// Adds all core infrastructure and repository implementations for EasilyFramework based on Entity Framework Core.
    /// </summary>
    public static ContainerBuilder AddEasilyEntityFrameworkCore(this ContainerBuilder builder)
    {
        // 注册高效异步查询
        builder.RegisterInstance(EfCoreAsyncQueryableExecuter.Instance)
            .As<IAsyncQueryableExecuter>()
            .SingleInstance();

        // 注册通用仓储
        builder.RegisterGeneric((ctx, types) => CreateRepository(ctx, typeof(EfCoreRepository<,>), types))
            .As(typeof(IRepository<>))
            .InstancePerLifetimeScope();

        // The repository types take the context type first, which the interfaces do not name, so
        // each is closed over the registered DbContext whose model holds the entity.
        builder.RegisterGeneric((ctx, types) => CreateRepository(ctx, typeof(EfCoreRepository<,,>), types))
            .As(typeof(IRepository<,>))
            .InstancePerLifetimeScope();

        return builder;
    }

    /// <summary>
    /// 注册特定的 DbContext 实例。
    /// </summary>
    public static ContainerBuilder AddDbContext<TDbContext>(this ContainerBuilder builder, Action<DbContextOptionsBuilder> optionsAction = null)
        where TDbContext : DbContext
    {
        // The context provider, the unit of work and its manager, the repositories of every DbSet
        // and IServiceProvider come from the Microsoft.Extensions.DependencyInjection registration,
        // where the context type is known. The context registered below replaces its own.
        var services = new ServiceCollection();
        services.AddEasilyDbContext<TDbContext>(optionsAction);
        builder.Populate(services);

        builder.Register(ctx =>
        {
            var optionsBuilder = new DbContextOptionsBuilder<TDbContext>();
            optionsAction?.Invoke(optionsBuilder);
            // TDbContext needs a public constructor that takes only the options. Activator cannot
            // supply the optional filter, user, tenant or clock dependencies, so those stay null.
            return (TDbContext)Activator.CreateInstance(typeof(TDbContext), optionsBuilder.Options);
        }).As<TDbContext>().InstancePerLifetimeScope();

        return builder;
    }

    /// <summary>
    /// 创建仓储：按实体所在的 DbContext 闭合仓储类型。
    /// </summary>
    private static object CreateRepository(IComponentContext context, Type repositoryType, Type[] types)
    {
        var dbContextType = context.ComponentRegistry.Registrations
            .SelectMany(r => r.Services).OfType<TypedService>().Select(s => s.ServiceType)
            .First(t => typeof(DbContext).IsAssignableFrom(t) && ((DbContext)context.Resolve(t)).Model.FindEntityType(types[0]) != null);
        var dbContextProvider = context.Resolve(typeof(IEfCoreDbContextProvider<>).MakeGenericType(dbContextType));
        return Activator.CreateInstance(repositoryType.MakeGenericType([dbContextType, .. types]), dbContextProvider);
    }
}
