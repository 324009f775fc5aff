/*
 * Tests the context's global filters, tenant rules and audit stamping through repositories,
 * running each call in its own scope so every step works with a fresh context. The app's caller
 * settings (tenant, user, clock and disabled filters) are changed between steps to steer what the
 * next scope sees.
 */
using EasilyFramework.Core.Exceptions;
using EasilyFramework.Core.MultiTenancy;
using EasilyFramework.Domain.Entities;
using EasilyFramework.Domain.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

public class EasilyDbContextTests
{
    /// <summary>
    /// Counts through the repository without a key type, so the result is whatever the filters
    /// currently let through.
    /// </summary>
    private static Task<long> Count<TEntity>(TestApp app) where TEntity : class, IEntity =>
        app.InScope(sp => sp.GetRequiredService<IRepository<TEntity>>().GetCountAsync());

    /// <summary>
    /// Inserts, updates and soft-deletes one record, then reads its row back.
    /// </summary>
    private static async Task<AuditRecord<TUserId>> AuditTrail<TUserId>(TestApp app)
    {
        var record = new AuditRecord<TUserId> { Note = "new" };
        await app.Insert(record);
        record.Note = "changed";
        await app.InScope(sp => sp.GetRequiredService<IRepository<AuditRecord<TUserId>>>().UpdateAsync(record, autoSave: true));
        await app.InScope(sp => sp.GetRequiredService<IRepository<AuditRecord<TUserId>>>().DeleteAsync(record, autoSave: true));
        // The row is still there after the delete, so it was only marked as deleted; AllRows
        // returns it although the soft-delete filter would hide it.
        return Assert.Single(await app.AllRows<AuditRecord<TUserId>>());
    }

    [Fact]
    public async Task MultiTenancy_StampsFiltersAndRefusesOtherTenants()
    {
        using var app = new TestApp();
        Guid mine = Guid.NewGuid(), theirs = Guid.NewGuid();
        app.Caller.TenantId = theirs;
        await app.Insert(new Book { Title = "Theirs" });
        app.Caller.TenantId = mine;
        var own = new Book { Title = "Mine" };
        await app.Insert(own);
        Assert.Equal(mine, own.TenantId);
        Assert.Equal(1, await Count<Book>(app));

        var other = (await app.AllRows<Book>()).Single(b => b.TenantId == theirs);
        await Assert.ThrowsAsync<TenantMismatchException>(() =>
            app.InScope(sp => sp.GetRequiredService<IRepository<Book>>().UpdateAsync(other, autoSave: true)));
        // Updating a row of another tenant and inserting with another tenant's id both throw.
        await Assert.ThrowsAsync<TenantMismatchException>(() => app.Insert(new Book { TenantId = theirs }));

        // Turning the filter off for the caller, or multi-tenancy off in the options, shows both
        // books; with the options off, an insert for another tenant goes through.
        app.Caller.DisabledFilters.Add(typeof(IMultiTenant));
        Assert.Equal(2, await Count<Book>(app));
        app.Caller.DisabledFilters.Clear();
        app.MultiTenancy.IsEnabled = false;
        Assert.Equal(2, await Count<Book>(app));
        await app.Insert(new Book { TenantId = theirs });
    }

    [Fact]
    public async Task TenantRules_AcceptAnExistingRowWithoutTenant()
    {
        using var app = new TestApp();
        var unowned = new Book { Title = "Unowned" };
        await app.Insert(unowned);
        app.Caller.TenantId = Guid.NewGuid();
        unowned.Price = 3;
        await app.InScope(sp => sp.GetRequiredService<IRepository<Book>>().UpdateAsync(unowned, autoSave: true));
        // A row saved without a tenant can be updated by a caller that has one; its tenant stays
        // null and the new price of 3 is saved.
        Assert.Equal((null, 3), (unowned.TenantId, Assert.Single(await app.AllRows<Book>()).Price));
    }

    [Fact]
    public async Task Filters_CombineSoftDeleteAndTenantPerEntityType()
    {
        using var app = new TestApp();
        app.Caller.TenantId = Guid.NewGuid();
        await app.Insert(new Book(), new Book { IsDeleted = true });
        await app.Insert(new Author());
        await app.Insert(new AuditRecord<Guid> { IsDeleted = true });
        app.Caller.TenantId = Guid.NewGuid();
        await app.Insert(new Book { Title = "Mine" }, new Book { IsDeleted = true });
        await app.Insert(new Author());

        async Task<(long, long, long)> Counts() => (await Count<Book>(app), await Count<Author>(app), await Count<AuditRecord<Guid>>(app));
        // Each tenant has one live and one deleted book plus one author, and the record has no
        // tenant: by default only the current tenant's live book and author count, without soft
        // delete both its books and the record, without both filters everything.
        Assert.Equal((1, 1, 0), await Counts());
        app.Caller.DisabledFilters.Add(typeof(ISoftDelete));
        Assert.Equal((2, 1, 1), await Counts());
        app.Caller.DisabledFilters.Add(typeof(IMultiTenant));
        Assert.Equal((4, 2, 1), await Counts());
    }

    [Fact]
    public async Task AuditFields_TakeTheClockAndTheUserForEachIdType()
    {
        using var app = new TestApp();
        var user = Guid.NewGuid();
        var now = new DateTime(2026, 3, 4, 5, 6, 7);
        (app.Caller.UserId, app.Caller.FixedNow) = (user.ToString(), now);

        var text = await AuditTrail<string?>(app);
        var guid = await AuditTrail<Guid>(app);
        var nullable = await AuditTrail<Guid?>(app);
        // The user id is a Guid in text form, so Guid and Guid? fields get it parsed and string
        // fields get it as is; FixedNow pins every audit time.
        Assert.Equal((user.ToString(), user.ToString(), user.ToString()), (text.CreatorId, text.LastModifierId, text.DeleterId));
        Assert.Equal((user, user, user), (guid.CreatorId, guid.LastModifierId, guid.DeleterId));
        Assert.Equal((user, user, user), (nullable.CreatorId, nullable.LastModifierId, nullable.DeleterId));
        Assert.All(new[] { text.CreationTime, text.LastModificationTime, text.DeletionTime, guid.CreationTime, nullable.DeletionTime },
            time => Assert.Equal(now, time));
    }

    [Fact]
    public async Task UserIds_ThatAreNoGuidFillOnlyStringFields()
    {
        using var app = new TestApp();
        app.Caller.UserId = "alice";
        var text = await AuditTrail<string?>(app);
        var guid = await AuditTrail<Guid>(app);
        var nullable = await AuditTrail<Guid?>(app);
        Assert.Equal(("alice", "alice"), (text.CreatorId, text.DeleterId));
        // A user id that is not a Guid fills only string fields; Guid fields keep Guid.Empty and
        // Guid? fields keep null.
        Assert.Equal((Guid.Empty, Guid.Empty), (guid.CreatorId, guid.DeleterId));
        Assert.Equal(((Guid?)null, (Guid?)null), (nullable.LastModifierId, nullable.DeleterId));
    }
}
