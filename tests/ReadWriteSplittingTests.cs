/*
 * Tests read and write splitting: a unit of work sends reads to a replica database and writes to
 * the master, and the default resolver checks its settings and hands out replica connection
 * strings by strategy.
 */
using EasilyFramework.Domain.Repositories;
using EasilyFramework.EntityFrameworkCore.ReadWriteSplitting;
using EasilyFramework.EntityFrameworkCore.Uow;
using EasilyFramework.Uow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

public class ReadWriteSplittingTests
{
    private static TestDbContext Open(string connectionString)
    {
        // Each call opens a context on the given SQLite string and creates its schema if it is
        // missing.
        var context = new TestDbContext(new DbContextOptionsBuilder<TestDbContext>().UseSqlite(connectionString).Options);
        context.Database.EnsureCreated();
        return context;
    }

    [Fact]
    public async Task WritesGoToTheMasterAndReadsToTheReplica()
    {
        // Two separate databases: the replica gets one seeded book, the master only its schema.
        string master = TestApp.NewDatabase(), replica = TestApp.NewDatabase();
        using (Open(master))
        using (var context = Open(replica))
        {
            context.Books.Add(new Book { Title = "On the replica" });
            context.SaveChanges();
        }
        using var app = new TestApp(services => services
            .AddSingleton(new EfCoreReadWriteSplittingOptions { Enabled = true, MasterConnectionString = master, SlaveConnectionStrings = { replica } })
            .AddSingleton<IEfCoreConnectionStringResolver, DefaultEfCoreConnectionStringResolver>());

        var read = await app.InScope(async sp =>
        {
            using var uow = sp.GetRequiredService<IUnitOfWorkManager>().Begin();
            var books = sp.GetRequiredService<IRepository<Book>>();
            // Inserted without autoSave, so nothing is written until the unit completes.
            await books.InsertAsync(new Book { Title = "Written" });
            // Read through the replica, so the list holds only the seeded book and not the pending
            // insert.
            var list = await books.GetListAsync();
            // The read context is kept in the unit under the context's full type name plus
            // :ReadOnly, and it tracks none of what it read.
            var readContext = ((EfCoreDatabaseApi)uow.FindDatabaseApi($"{typeof(TestDbContext).FullName}:ReadOnly")!).DbContext;
            Assert.Empty(readContext.ChangeTracker.Entries());
            await uow.CompleteAsync();
            return list;
        });

        Assert.Equal("On the replica", Assert.Single(read).Title);
        using var written = Open(master);
        Assert.Equal("Written", Assert.Single(written.Books).Title);
        using var container = Open(app.ConnectionString);
        // The app's own database gets neither the write nor the read.
        Assert.Empty(container.Books);
    }

    [Fact]
    public void Resolver_ChecksSettingsAndPicksReplicas()
    {
        // Enabling splitting without a master, or without replicas, throws.
        Assert.Throws<InvalidOperationException>(() => new DefaultEfCoreConnectionStringResolver(
            new EfCoreReadWriteSplittingOptions { Enabled = true, SlaveConnectionStrings = { "r" } }));
        Assert.Throws<InvalidOperationException>(() => new DefaultEfCoreConnectionStringResolver(
            new EfCoreReadWriteSplittingOptions { Enabled = true, MasterConnectionString = "m" }));

        var disabled = new DefaultEfCoreConnectionStringResolver(
            new EfCoreReadWriteSplittingOptions { MasterConnectionString = "m", SlaveConnectionStrings = { "r" } });
        Assert.False(disabled.IsEnabled());
        // When splitting is disabled, a replica request falls back to the master.
        Assert.Equal("m", disabled.GetSlaveConnectionString());

        var options = new EfCoreReadWriteSplittingOptions
        {
            Enabled = true, MasterConnectionString = "m", SlaveConnectionStrings = { "r0", "r1", "r2" },
            LoadBalancingStrategy = LoadBalancingStrategy.RoundRobin,
        };
        var roundRobin = new DefaultEfCoreConnectionStringResolver(options);
        Assert.Equal("m", roundRobin.GetMasterConnectionString());
        // Round robin walks the replicas in order and wraps around: r0, r1, r2, then r0 again.
        Assert.Equal(new[] { "r0", "r1", "r2", "r0" }, Enumerable.Range(0, 4).Select(_ => roundRobin.GetSlaveConnectionString()));

        options.LoadBalancingStrategy = LoadBalancingStrategy.Random;
        var random = new DefaultEfCoreConnectionStringResolver(options);
        // Random picks vary, but each comes from the replica list.
        Assert.All(Enumerable.Range(0, 20), _ => Assert.Contains(random.GetSlaveConnectionString(), options.SlaveConnectionStrings));
    }
}
