/*
 * Checks the write side of the repositories. Without autoSave, inserts, updates and deletes wait
 * in the scope's context for SaveChangesAsync, while autoSave writes at once. A soft delete stamps
 * the flag, time and user taken from TestCaller and hides the row until the ISoftDelete filter is
 * disabled; a hard delete removes the row. A missing concurrency stamp is generated on insert and
 * renewed on each update, and a copy holding an old stamp is refused.
 */
using EasilyFramework.Domain.Entities;
using EasilyFramework.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

public class RepositoryWriteTests
{
    [Fact]
    public async Task Writes_SaveAtOnceWithAutoSaveElseOnTheNextSave()
    {
        using var app = new TestApp();
        var book = new Book { Title = "Draft" };
        await app.InScope(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<Book>>();
            await repository.InsertAsync(book);
            await repository.InsertManyAsync(new[] { new Book { Title = "Other" } });
            // AllRows opens its own scope and context, so it sees only saved rows, and the two
            // pending inserts are not there yet.
            Assert.Empty(await app.AllRows<Book>());
            await sp.GetRequiredService<TestDbContext>().SaveChangesAsync();
        });
        Assert.Equal(2, (await app.AllRows<Book>()).Count);

        book.Price = 7;
        // book is not tracked by this new scope's context, and autoSave writes the change before
        // the scope ends.
        await app.InScope(sp => sp.GetRequiredService<IRepository<Book>>().UpdateAsync(book, autoSave: true));
        Assert.Equal(7, (await app.AllRows<Book>()).Single(b => b.Title == "Draft").Price);

        await app.InScope(async sp =>
        {
            var rows = await app.AllRows<Book>();
            rows.ForEach(b => b.Price = 9);
            // rows were read untracked, so the prices reach the database only through the save two
            // lines down.
            await sp.GetRequiredService<IRepository<Book>>().UpdateManyAsync(rows);
            Assert.DoesNotContain(await app.AllRows<Book>(), b => b.Price == 9);
            await sp.GetRequiredService<TestDbContext>().SaveChangesAsync();
        });
        Assert.All(await app.AllRows<Book>(), b => Assert.Equal(9, b.Price));
    }

    [Fact]
    public async Task SoftDelete_KeepsRowsThatQueriesSkipWhileTheFilterIsOn()
    {
        using var app = new TestApp();
        app.Caller.UserId = "deleter";
        // A fixed clock makes the DeletionTime of every deleted row equal a known value.
        app.Caller.FixedNow = new DateTime(2026, 1, 2, 3, 4, 5);
        var books = Enumerable.Range(0, 5).Select(i => new Book { Title = $"B{i}" }).ToArray();
        await app.Insert(books);
        await app.InScope(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<Book, Guid>>();
            // The four calls cover by entity and by id, single and many, each saved at once. B4 is
            // left untouched.
            await repository.DeleteAsync(books[0], autoSave: true);
            await repository.DeleteManyAsync(new[] { books[1] }, autoSave: true);
            await repository.DeleteAsync(books[2].Id, autoSave: true);
            await repository.DeleteManyAsync(new[] { books[3].Id }, autoSave: true);
        });

        // AllRows ignores the query filters, so the soft deleted rows are still read here.
        var deleted = (await app.AllRows<Book>()).Where(b => b.Title != "B4").ToList();
        Assert.Equal(4, deleted.Count);
        Assert.All(deleted, b => Assert.Equal((true, app.Caller.FixedNow, "deleter"), (b.IsDeleted, b.DeletionTime, b.DeleterId)));

        Task<List<Book>> Visible() => app.InScope(sp => sp.GetRequiredService<IRepository<Book>>().GetListAsync());
        Assert.Equal("B4", Assert.Single(await Visible()).Title);
        // The caller is shared, so disabling the filter affects the next scope's query, which then
        // returns all five rows.
        app.Caller.DisabledFilters.Add(typeof(ISoftDelete));
        Assert.Equal(5, (await Visible()).Count);
    }

    [Fact]
    public async Task HardDelete_RemovesRowsWhileSoftDeleteKeepsThem()
    {
        using var app = new TestApp();
        var books = Enumerable.Range(0, 5).Select(i => new Book { Title = $"B{i}" }).ToArray();
        await app.Insert(books);

        await app.InScope(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<Book, Guid>>();
            await repository.HardDeleteAsync(books[0], autoSave: true);
            // These calls have no autoSave, so they wait for the SaveChangesAsync below, together
            // with the soft delete of B4.
            await repository.HardDeleteManyAsync(new[] { books[1] });
            await repository.HardDeleteAsync(books[2].Id);
            await repository.DeleteAsync(books[4].Id);
            await sp.GetRequiredService<TestDbContext>().SaveChangesAsync();
        });
        await app.InScope(sp => sp.GetRequiredService<IRepository<Book, Guid>>().HardDeleteManyAsync(new[] { books[3].Id }, autoSave: true));

        // Only B4 remains, kept as a soft deleted row.
        var left = Assert.Single(await app.AllRows<Book>());
        Assert.Equal("B4", left.Title);
        Assert.True(left.IsDeleted);
    }

    [Fact]
    public async Task ConcurrencyStamp_ChangesOnEveryWriteAndRefusesStaleCopies()
    {
        using var app = new TestApp();
        var given = new Book { Title = "Given", ConcurrencyStamp = "given" };
        var fresh = new Book { Title = "Fresh" };
        // given keeps the stamp it carries, while fresh has none, so one is filled in as 32
        // lowercase hex characters.
        await app.Insert(given, fresh);
        Assert.Equal("given", given.ConcurrencyStamp);
        Assert.Matches("^[0-9a-f]{32}$", fresh.ConcurrencyStamp);

        // stale is an untracked copy that still holds the stamp set at insert.
        var stale = (await app.AllRows<Book>()).Single(b => b.Title == "Fresh");
        var inserted = fresh.ConcurrencyStamp;
        await app.InScope(sp => sp.GetRequiredService<IRepository<Book>>().UpdateAsync(fresh, autoSave: true));
        Assert.NotEqual(inserted, fresh.ConcurrencyStamp);

        stale.Price = 6;
        // The row's stamp changed with the last update, so saving the copy with the old stamp
        // throws.
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() =>
            app.InScope(sp => sp.GetRequiredService<IRepository<Book>>().UpdateAsync(stale, autoSave: true)));
    }
}
