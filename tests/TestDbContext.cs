using EasilyFramework.Core.DataFiltering;
using EasilyFramework.Core.MultiTenancy;
using EasilyFramework.Core.Security;
using EasilyFramework.Core.Time;
using EasilyFramework.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BackEnd.Tests;

/// <summary>
/// The application's context. The options-only constructor is the one the Autofac registration uses.
/// </summary>
public class TestDbContext : EasilyDbContext<TestDbContext>
{
    public DbSet<Book> Books => Set<Book>();
    public DbSet<Author> Authors => Set<Author>();
    public DbSet<AuditRecord<string?>> StringRecords => Set<AuditRecord<string?>>();
    public DbSet<AuditRecord<Guid>> GuidRecords => Set<AuditRecord<Guid>>();
    public DbSet<AuditRecord<Guid?>> NullableGuidRecords => Set<AuditRecord<Guid?>>();

    public TestDbContext(DbContextOptions<TestDbContext> options)
        : base(options)
    {
    }

    public TestDbContext(DbContextOptions<TestDbContext> options, IDataFilter? dataFilter = null,
        ICurrentUser? currentUser = null, ICurrentTenant? currentTenant = null, IClock? clock = null,
        IOptions<MultiTenancyOptions>? multiTenancyOptions = null)
        : base(options, dataFilter, currentUser, currentTenant, clock, multiTenancyOptions)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // An entity with no DbSet property, which only the Autofac open generics give repositories.
        modelBuilder.Entity<AuditRecord<long>>();
        base.OnModelCreating(modelBuilder);
    }
}
