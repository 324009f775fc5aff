/*
 * Runs the shop against a fresh SQLite file in the temp folder: it registers the context and its
 * repositories, creates the schema, and in one transactional unit of work inserts four books,
 * prints the three dearest with the total count, and deletes the dearest before completing.
 */
using BookStore;
using EasilyFramework.Domain.Repositories;
using EasilyFramework.EntityFrameworkCore.Extensions;
using EasilyFramework.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

var databasePath = Path.Combine(Path.GetTempPath(), "bookstore-example.db");
// File.Delete ignores a missing file, so each run starts from an empty database.
File.Delete(databasePath);

var services = new ServiceCollection();
services.AddEasilyDbContext<BookStoreDbContext>(options => options.UseSqlite($"Data Source={databasePath}"));
await using var provider = services.BuildServiceProvider();
using var scope = provider.CreateScope();
await scope.ServiceProvider.GetRequiredService<BookStoreDbContext>().Database.EnsureCreatedAsync();

var books = scope.ServiceProvider.GetRequiredService<IRepository<Book, Guid>>();
using (var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(isTransactional: true))
{
    await books.InsertManyAsync(new[]
    {
        new Book { Title = "Dune", Price = 9.99m },
        new Book { Title = "Neuromancer", Price = 7.50m },
        new Book { Title = "Hyperion", Price = 11.25m },
        new Book { Title = "Solaris", Price = 6.80m },
    }, autoSave: true);

    var page = await books.GetPagedListAsync(skipCount: 0, maxResultCount: 3, sorting: "Price desc");
    Console.WriteLine($"First page of {page.TotalCount} books, dearest first:");
    foreach (var book in page.Items)
    {
        Console.WriteLine($"  {book.Title,-12} {book.Price,6}");
    }

    // Deletes Hyperion, the first item at 11.25, by marking it; without autoSave it is written
    // when CompleteAsync saves the unit.
    await books.DeleteAsync(page.Items[0].Id);
    await unitOfWork.CompleteAsync();
}

Console.WriteLine($"Books left after deleting one: {await books.GetCountAsync()}");
