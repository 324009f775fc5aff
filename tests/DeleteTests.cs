using EasilyFramework.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

public class DeleteTests
{
    private static async Task<List<Book>> AllRows(TestApp app) =>
        await app.InScope(sp => sp.GetRequiredService<TestDbContext>().Books.IgnoreQueryFilters().ToListAsync());

    [Fact]
    public async Task HardDelete_RemovesRowsWhileSoftDeleteKeepsThem()
    {
        using var app = new TestApp();
        var books = Enumerable.Range(0, 5).Select(i => new Book { Title = $"B{i}" }).ToList();
        await app.InScope(async sp =>
        {
            await sp.GetRequiredService<IRepository<Book>>().InsertManyAsync(books, autoSave: true);
            return 0;
        });

        await app.InScope(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<Book, Guid>>();
            await repository.HardDeleteAsync(books[0], autoSave: true);
            await repository.HardDeleteManyAsync(new[] { books[1] });
            await repository.HardDeleteAsync(books[2].Id);
            await repository.DeleteAsync(books[4].Id);
            await sp.GetRequiredService<TestDbContext>().SaveChangesAsync();
            return 0;
        });
        await app.InScope(async sp =>
        {
            await sp.GetRequiredService<IRepository<Book, Guid>>().HardDeleteManyAsync(new[] { books[3].Id }, autoSave: true);
            return 0;
        });

        var left = Assert.Single(await AllRows(app));
        Assert.Equal("B4", left.Title);
        Assert.True(left.IsDeleted);
    }
}
