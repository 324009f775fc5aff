/*
 * Checks the read side of the EF Core repositories against SQLite. Each test seeds five books by
 * one author through Seeded, then resolves a repository or the async executer inside one scope of
 * the TestApp. It then asserts counts, paging with a text sort, specifications with includes,
 * keyed lookups and projections. Book Bi costs i*10, so every expected value can be traced from
 * the seed.
 */
using EasilyFramework.Domain.Repositories;
using EasilyFramework.EntityFrameworkCore.Linq;
using EasilyFramework.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

public class RepositoryReadTests
{
    /// <summary>
    /// Books B1 to B5 priced 10 to 50, all by Ann.
    /// </summary>
    private static async Task<TestApp> Seeded()
    {
        var app = new TestApp();
        var author = new Author { Name = "Ann" };
        await app.Insert(author);
        // The books read author.Id only after its insert has run; prices come out as 10, 20, 30,
        // 40 and 50.
        await app.Insert(Enumerable.Range(1, 5).Select(i => new Book { Title = $"B{i}", Price = i * 10, AuthorId = author.Id }).ToArray());
        return app;
    }

    [Fact]
    public async Task Reads_ListCountAndPageWithSortingText()
    {
        using var app = await Seeded();
        await app.InScope(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<Book>>();
            // Price above 30 keeps B4 and B5, so 2.
            Assert.Equal(2, (await repository.GetQueryableAsync()).Count(b => b.Price > 30));
            Assert.Equal(5, await repository.GetCountAsync());
            Assert.Equal(5, (await repository.GetListAsync()).Count);
            Assert.Equal("B1", Assert.Single(await repository.GetListAsync(b => b.Price < 20)).Title);

            // The first argument acts as a number of rows to skip: B5, B4, B3, B2, B1 skipping 1
            // and taking 2 leaves B4 and B3. TotalCount still counts all five rows.
            var page = await repository.GetPagedListAsync(1, 2, "Price desc");
            Assert.Equal(5, page.TotalCount);
            Assert.Equal(new[] { "B4", "B3" }, page.Items.Select(b => b.Title));

            // The filter leaves B2 to B5, so TotalCount is 4. Sorted by title, skipping 3 with
            // room for 10 leaves only B5.
            var filtered = await repository.GetPagedListAsync(b => b.Price > 10, 3, 10, "Title");
            Assert.Equal(4, filtered.TotalCount);
            Assert.Equal("B5", Assert.Single(filtered.Items).Title);
        });
    }

    [Fact]
    public async Task SpecificationReads_FilterAndLoadTheirIncludes()
    {
        using var app = await Seeded();
        // Prices below 35 match B1, B2 and B3, and the include fills each book's Author so the
        // name can be read.
        var cheap = new BooksBelowPrice(35) { Includes = [b => b.Author!] };
        await app.InScope(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<Book>>();
            var list = await repository.GetListAsync(cheap);
            Assert.Equal(3, list.Count);
            Assert.All(list, b => Assert.Equal("Ann", b.Author?.Name));
            Assert.Equal(3, await repository.CountAsync(cheap));
            Assert.True(await repository.AnyAsync(cheap));
            // A bound of 10 matches nothing, because B1 costs exactly 10 and the comparison is
            // strict.
            Assert.False(await repository.AnyAsync(new BooksBelowPrice(10)));
        });

        // A new scope, so that no author is tracked yet and only the include can load it.
        var first = await app.InScope(sp => sp.GetRequiredService<IRepository<Book>>()
            .FirstOrDefaultAsync(new BooksBelowPrice(15) { IncludeStrings = ["Author"] }));
        // The navigation is named as text here, and only B1 costs under 15.
        Assert.Equal(("B1", "Ann"), (first!.Title, first.Author?.Name));
    }

    [Fact]
    public async Task KeyedReads_GetAndFindById()
    {
        using var app = await Seeded();
        var id = (await app.AllRows<Book>())[2].Id;
        await app.InScope(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<Book, Guid>>();
            Assert.Equal(id, (await repository.GetAsync(id)).Id);
            Assert.Equal(id, (await repository.FindAsync(id, includeDetails: false))!.Id);
            // For an unknown key FindAsync returns null, while GetAsync throws
            // KeyNotFoundException.
            Assert.Null(await repository.FindAsync(Guid.NewGuid()));
            await Assert.ThrowsAsync<KeyNotFoundException>(() => repository.GetAsync(Guid.NewGuid()));
        });
    }

    [Fact]
    public async Task Executer_RunsEachAsyncOperatorOnAnEfCoreQuery()
    {
        using var app = await Seeded();
        await app.InScope(async sp =>
        {
            // The shared executer runs the context's query directly rather than through a
            // repository. Ordering by price makes FirstOrDefault give B1.
            IAsyncQueryableExecuter executer = EfCoreAsyncQueryableExecuter.Instance;
            var books = sp.GetRequiredService<TestDbContext>().Books.OrderBy(b => b.Price);
            Assert.Equal("B1", (await executer.FirstOrDefaultAsync(books))!.Title);
            Assert.Equal(5, (await executer.ToListAsync(books)).Count);
            Assert.Equal(5, await executer.CountAsync(books));
            Assert.Equal(5L, await executer.LongCountAsync(books));
            Assert.True(await executer.AnyAsync(books));
            Assert.False(await executer.AnyAsync(books, b => b.Price > 50));
            Assert.Equal("B3", (await executer.SingleAsync(books.Where(b => b.Price == 30))).Title);
            Assert.Null(await executer.SingleOrDefaultAsync(books.Where(b => b.Price > 50)));
            // With five rows matching, SingleOrDefault throws instead of returning null.
            await Assert.ThrowsAsync<InvalidOperationException>(() => executer.SingleOrDefaultAsync(books));
        });
    }

    [Fact]
    public async Task RepositoryExtensions_QueryAndProject()
    {
        using var app = await Seeded();
        await app.InScope(async sp =>
        {
            // The cast holds only while IRepository<Book> resolves to the EF Core repository for
            // TestDbContext.
            var repository = (EfCoreRepository<TestDbContext, Book>)sp.GetRequiredService<IRepository<Book>>();
            Assert.Equal(5, (await repository.AsReadOnlyQueryableAsync()).Count());
            Assert.Equal(5, (await repository.SelectAsync(b => b.Title)).Count);
            // Only B5 costs more than 40, so the projection yields its price alone.
            Assert.Equal(new[] { 50 }, await repository.SelectAsync(b => b.Price, b => b.Price > 40));
        });
    }
}
