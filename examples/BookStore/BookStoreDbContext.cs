using EasilyFramework.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace BookStore;

/// <summary>
/// The shop's context; every public DbSet gets its repositories.
/// </summary>
public class BookStoreDbContext : EasilyDbContext<BookStoreDbContext>
{
    public DbSet<Book> Books => Set<Book>();

    public BookStoreDbContext(DbContextOptions<BookStoreDbContext> options)
        : base(options)
    {
    }
}
