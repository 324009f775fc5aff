/*
 * Checks that registering the framework, through the service collection extensions or an Autofac
 * builder, makes the context, its provider, the unit of work and every repository form resolvable,
 * and that those repositories save and read real rows.
 */
using Autofac;
using EasilyFramework.Domain.Repositories;
using EasilyFramework.EntityFrameworkCore;
using EasilyFramework.EntityFrameworkCore.Linq;
using EasilyFramework.EntityFrameworkCore.Uow;
using EasilyFramework.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

public class RegistrationTests
{
    [Fact]
    public async Task AddEasilyDbContext_RegistersEveryRepositoryFormAndTheyWork()
    {
        using var app = new TestApp();
        var id = await app.InScope(async sp =>
        {
            Assert.NotNull(sp.GetRequiredService<TestDbContext>());
            Assert.NotNull(sp.GetRequiredService<IEfCoreDbContextProvider<TestDbContext>>());
            Assert.NotNull(sp.GetRequiredService<IUnitOfWork>());
            foreach (var type in new[] { typeof(Book), typeof(Author), typeof(AuditRecord<Guid>) })
            {
                // The key type comes from the Id property: Guid for Book and Author, int for
                // AuditRecord<Guid>.
                var key = type.GetProperty("Id")!.PropertyType;
                foreach (var service in new[] { typeof(IRepository<>), typeof(IReadOnlyRepository<>), typeof(IBasicRepository<>) })
                    Assert.NotNull(sp.GetRequiredService(service.MakeGenericType(type)));
                foreach (var service in new[] { typeof(IRepository<,>), typeof(IReadOnlyRepository<,>), typeof(IBasicRepository<,>) })
                    Assert.NotNull(sp.GetRequiredService(service.MakeGenericType(type, key)));
            }

            // autoSave writes at once, so a later scope's FindAsync finds the row by the returned
            // Id.
            var book = await sp.GetRequiredService<IBasicRepository<Book, Guid>>().InsertAsync(new Book { Title = "A" }, autoSave: true);
            return book.Id;
        });

        var found = await app.InScope(sp => sp.GetRequiredService<IReadOnlyRepository<Book, Guid>>().FindAsync(id));
        Assert.Equal("A", found!.Title);
    }

    [Fact]
    public async Task Autofac_ResolvesTheExecuterTheContextAndWorkingRepositories()
    {
        var builder = new ContainerBuilder();
        builder.AddEasilyEntityFrameworkCore();
        builder.AddDbContext<TestDbContext>(o => o.UseSqlite(TestApp.NewDatabase()));
        await using var container = builder.Build();
        await using var scope = container.BeginLifetimeScope();

        // The Autofac path registers the shared EF Core executer instance.
        Assert.Same(EfCoreAsyncQueryableExecuter.Instance, scope.Resolve<IAsyncQueryableExecuter>());
        scope.Resolve<TestDbContext>().Database.EnsureCreated();
        var books = scope.Resolve<IRepository<Book>>();
        var keyed = scope.Resolve<IRepository<Book, Guid>>();
        // The insert has no autoSave; CompleteAsync of the transactional unit saves and commits
        // it, so the list below sees one book.
        using (var uow = scope.Resolve<IUnitOfWorkManager>().Begin(isTransactional: true))
        {
            await books.InsertAsync(new Book { Title = "Autofac" });
            await uow.CompleteAsync();
        }

        var book = Assert.Single(await books.GetListAsync());
        // The keyed and unkeyed repositories read the same row.
        Assert.Equal("Autofac", (await keyed.GetAsync(book.Id)).Title);

        // A closed generic entity with an int key resolves too; the Id the insert returns matches
        // the listed row.
        var record = await scope.Resolve<IRepository<AuditRecord<long>, int>>().InsertAsync(new AuditRecord<long> { Note = "n" }, autoSave: true);
        Assert.Equal(record.Id, Assert.Single(await scope.Resolve<IRepository<AuditRecord<long>>>().GetListAsync()).Id);
    }
}
