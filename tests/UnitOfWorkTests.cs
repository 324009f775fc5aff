/*
 * Checks that a transactional unit of work writes only when completed. One scope writes a book and
 * an author through two repositories in one unit and completes it. A second scope rolls back one
 * unit and disposes another without completing it. The last read finds only the completed book, so
 * even autoSave writes inside an unfinished unit are undone.
 */
using System.Data;
using EasilyFramework.Domain.Repositories;
using EasilyFramework.EntityFrameworkCore.Uow;
using EasilyFramework.Uow;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

public class UnitOfWorkTests
{
    [Fact]
    public async Task TransactionalUnit_WritesOnlyWhenCompleted()
    {
        using var app = new TestApp();
        await app.InScope(async sp =>
        {
            using var uow = sp.GetRequiredService<IUnitOfWorkManager>().Begin(true, IsolationLevel.Serializable);
            await sp.GetRequiredService<IRepository<Book>>().InsertAsync(new Book { Title = "Kept" });
            await sp.GetRequiredService<IRepository<Author, Guid>>().InsertAsync(new Author { Name = "Ann" });

            // Both repositories wrote into the one context that the unit holds for the context type.
            var api = (EfCoreDatabaseApi)uow.FindDatabaseApi(typeof(TestDbContext).FullName!)!;
            // Neither insert has been saved yet, and both entities are tracked by the same
            // context.
            Assert.Equal(2, api.GetTrackedEntities().Count());
            await uow.CompleteAsync();
        });
        await app.InScope(async sp =>
        {
            var manager = sp.GetRequiredService<IUnitOfWorkManager>();
            var books = sp.GetRequiredService<IRepository<Book>>();
            using (var uow = manager.Begin(isTransactional: true))
            {
                // autoSave sends the insert inside the open transaction, and the rollback discards
                // it.
                await books.InsertAsync(new Book { Title = "RolledBack" }, autoSave: true);
                await uow.RollbackAsync();
            }
            // Disposing this unit without CompleteAsync discards its write as well.
            using (manager.Begin(isTransactional: true))
            {
                await books.InsertAsync(new Book { Title = "Abandoned" }, autoSave: true);
            }
            // Once both units are disposed, the manager has no current unit.
            Assert.Null(manager.Current);
        });

        var titles = await app.InScope(async sp =>
            (await sp.GetRequiredService<IRepository<Book>>().GetListAsync()).Select(b => b.Title));
        Assert.Equal(new[] { "Kept" }, titles);
    }
}
