/*
 * Extends an EF Core DbContext so that entities with the soft-delete and multi-tenant interfaces
 * are filtered on every query, and tracked changes are stamped before every save. OnModelCreating
 * gives each matching entity type one filter lambda. The lambdas read the filter switches and the
 * current tenant from the context, so the data filter, tenant accessor and options given to the
 * constructor decide which rows a query sees. Both SaveChanges overrides run ApplyConcepts first,
 * which checks or fills tenants, writes audit values, renews concurrency stamps and turns deletes
 * into soft deletes. Missing services make the filters count as enabled and the times come from
 * DateTime.Now.
 */
using System;
using System.Linq.Expressions;
using EasilyFramework.Core.DataFiltering;
using EasilyFramework.Core.Exceptions;
using EasilyFramework.Core.MultiTenancy;
using EasilyFramework.Core.Security;
using EasilyFramework.Core.Time;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Options;
using EasilyFramework.Domain.Auditing;
using EasilyFramework.Domain.Entities;
using System.Threading.Tasks;
using System.Threading;

namespace EasilyFramework.EntityFrameworkCore;

/// <summary>
/// EasilyFramework 扩展 DbContext。
/// 集成 SoftDelete 全局过滤、MultiTenant 全局过滤、审计字段自动填充、并发控制。
/// </summary>
public abstract class EasilyDbContext<TDbContext> : DbContext, ISoftDeleteQueryFilter, IMultiTenantQueryFilter
    where TDbContext : DbContext
{
    /// <summary>
    /// Null when not injected, and the filter properties then treat every filter as enabled.
    /// </summary>
    private readonly IDataFilter _dataFilter;
    private readonly ICurrentUser _currentUser;
    private readonly ICurrentTenant _currentTenant;
    private readonly IClock _clock;
    /// <summary>
    /// Snapshot of the options value taken at construction; a null snapshot makes multi-tenancy
    /// count as enabled.
    /// </summary>
    private readonly MultiTenancyOptions _multiTenancyOptions;

    /// <summary>
    /// 软删除过滤器是否启用。
    /// </summary>
    public bool IsSoftDeleteFilterEnabled => _dataFilter?.IsEnabled<ISoftDelete>() ?? true;

    /// <summary>
    /// 多租户功能是否开启。
    /// </summary>
    public bool IsMultiTenancyEnabled => _multiTenancyOptions?.IsEnabled ?? true;

    /// <summary>
    /// 多租户过滤器是否启用。
    /// </summary>
    public bool IsMultiTenantFilterEnabled => IsMultiTenancyEnabled && (_dataFilter?.IsEnabled<IMultiTenant>() ?? true);

    /// <summary>
    /// 当前租户 ID。
    /// </summary>
    public Guid? CurrentTenantId => _currentTenant?.Id;

    /// <summary>
    /// 下次保存时物理删除的实体（不转换为软删除）。
    /// </summary>
    public ISet<object> HardDeletedEntities { get; } = new HashSet<object>(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Every dependency but the options is optional, so a context can be built from options alone;
    /// the null fields then fall back through the ?? operators in the properties and audit methods.
    /// </summary>
    protected EasilyDbContext(
        DbContextOptions<TDbContext> options,
        IDataFilter dataFilter = null,
        ICurrentUser currentUser = null,
        ICurrentTenant currentTenant = null,
        IClock clock = null,
        IOptions<MultiTenancyOptions> multiTenancyOptions = null)
        : base(options)
    {
        _dataFilter = dataFilter;
        _currentUser = currentUser;
        _currentTenant = currentTenant;
        _clock = clock;
        _multiTenancyOptions = multiTenancyOptions?.Value;
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Runs once per model build, and each entity type gets at most one SetQueryFilter call
        // from this loop.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var softDeleteType = typeof(ISoftDelete).IsAssignableFrom(entityType.ClrType);
            var multiTenantType = typeof(IMultiTenant).IsAssignableFrom(entityType.ClrType);

            // 注册并发控制
            if (typeof(IHasConcurrencyStamp).IsAssignableFrom(entityType.ClrType))
            {
                // FindProperty returns null when the model maps no property of that name, and the
                // token setup is then skipped for this type.
                var concurrencyStampProperty = entityType.FindProperty(nameof(IHasConcurrencyStamp.ConcurrencyStamp));
                if (concurrencyStampProperty != null)
                {
                    // As a concurrency token, the original stamp is added to the WHERE clause of
                    // each UPDATE and DELETE. A row changed elsewhere since it was loaded then
                    // makes EF Core throw DbUpdateConcurrencyException instead of overwriting it.
                    concurrencyStampProperty.IsConcurrencyToken = true;
                }
            }

            // 动态构建全局过滤器
            if (softDeleteType && multiTenantType)
            {
                // Reflection closes the private generic method over the entity's CLR type and
                // invokes it on this context. Both conditions are combined in one lambda because
                // the entity gets a single SetQueryFilter call.
                var expression = typeof(EasilyDbContext<TDbContext>).GetMethod(nameof(GetSoftDeleteAndMultiTenantFilter), 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.MakeGenericMethod(entityType.ClrType)
                    ?.Invoke(this, new object[] { });
                entityType.SetQueryFilter((LambdaExpression)expression);
            }
            else if (softDeleteType)
            {
                var expression = typeof(EasilyDbContext<TDbContext>).GetMethod(nameof(GetSoftDeleteFilter), 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.MakeGenericMethod(entityType.ClrType)
                    ?.Invoke(this, new object[] { });
                entityType.SetQueryFilter((LambdaExpression)expression);
            }
            else if (multiTenantType)
            {
                var expression = typeof(EasilyDbContext<TDbContext>).GetMethod(nameof(GetMultiTenantFilter), 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.MakeGenericMethod(entityType.ClrType)
                    ?.Invoke(this, new object[] { });
                entityType.SetQueryFilter((LambdaExpression)expression);
            }
        }
    }

    /// <summary>
    /// EF Core reads context members in a query filter from the context running the query, so
    /// disabling the soft-delete filter lets deleted rows through without rebuilding the model.
    /// </summary>
    private Expression<Func<TEntity, bool>> GetSoftDeleteFilter<TEntity>() where TEntity : class, ISoftDelete
    {
        return e => (!IsSoftDeleteFilterEnabled || !e.IsDeleted);
    }

    private Expression<Func<TEntity, bool>> GetMultiTenantFilter<TEntity>() where TEntity : class, IMultiTenant
    {
        // With EF Core's default null semantics, a null CurrentTenantId matches only rows whose
        // TenantId is null.
        return e => (!IsMultiTenantFilterEnabled || e.TenantId == CurrentTenantId);
    }

    private Expression<Func<TEntity, bool>> GetSoftDeleteAndMultiTenantFilter<TEntity>() where TEntity : class, ISoftDelete, IMultiTenant
    {
        return e => (!IsSoftDeleteFilterEnabled || !e.IsDeleted) &&
                    (!IsMultiTenantFilterEnabled || e.TenantId == CurrentTenantId);
    }

    public override int SaveChanges()
    {
        // Runs before base, so the values it writes and the states it changes are part of this
        // same save.
        ApplyConcepts();
        return base.SaveChanges();
    }

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        ApplyConcepts();
        return await base.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// 应用审计、多租户、软删除等横切关注点逻辑。
    /// </summary>
    protected virtual void ApplyConcepts()
    {
        // Unchanged and Detached entries match no case and are left untouched.
        foreach (var entry in ChangeTracker.Entries())
        {
            switch (entry.State)
            {
                case EntityState.Added:
                    ValidateAndSetTenant(entry, true);
                    ApplyAuditForAddedEntity(entry);
                    break;
                case EntityState.Modified:
                    ValidateAndSetTenant(entry, false);
                    ApplyAuditForModifiedEntity(entry);
                    HandleConcurrency(entry);
                    break;
                case EntityState.Deleted:
                    ValidateAndSetTenant(entry, false);
                    // Deleted entries get no modification audit and no new stamp, because
                    // HandleConcurrency runs only for Modified. A soft-deleted row therefore keeps
                    // its old stamp. A hard delete keeps its Deleted state and removes the row.
                    if (!HardDeletedEntities.Remove(entry.Entity))
                    {
                        HandleSoftDelete(entry);
                    }
                    break;
            }
        }
    }

    protected virtual void ValidateAndSetTenant(EntityEntry entry, bool isNew)
    {
        // With multi-tenancy or its filter switched off, tenants are neither checked nor filled.
        if (!IsMultiTenantFilterEnabled) return;

        if (entry.Entity is IMultiTenant multiTenantEntity)
        {
            // Example: with current tenant A, a new entity with a null TenantId gets A, one with A
            // passes, and one with B throws. A modified or deleted entity with a null TenantId
            // passes unchanged. With no current tenant, a new entity's null TenantId stays null.
            if (isNew && multiTenantEntity.TenantId == null)
            {
                multiTenantEntity.TenantId = CurrentTenantId;
            }
            else if (multiTenantEntity.TenantId != null && multiTenantEntity.TenantId != CurrentTenantId)
            {
                throw new TenantMismatchException(CurrentTenantId, multiTenantEntity.TenantId);
            }
        }
    }

    protected virtual void ApplyAuditForAddedEntity(EntityEntry entry)
    {
        if (entry.Entity is IHasCreationTime entityWithCreatedTime)
        {
            // Clock time when a clock was injected, otherwise the local DateTime.Now.
            entityWithCreatedTime.CreationTime = _clock?.Now ?? DateTime.Now;
        }

        // Only a blank stamp is filled, so a stamp the caller set is kept; the "N" format gives 32
        // hex digits without hyphens.
        if (entry.Entity is IHasConcurrencyStamp concurrencyStampEntity && string.IsNullOrWhiteSpace(concurrencyStampEntity.ConcurrencyStamp))
        {
            concurrencyStampEntity.ConcurrencyStamp = Guid.NewGuid().ToString("N");
        }

        // Only the first matching creator interface is set. For the Guid kinds the user id must
        // parse as a Guid, otherwise CreatorId is left unchanged.
        if (_currentUser?.Id != null)
        {
            if (entry.Entity is IMayHaveCreator<string> creatorEntityWithString)
            {
                creatorEntityWithString.CreatorId = _currentUser.Id;
            }
            else if (entry.Entity is IMayHaveCreator<Guid> creatorEntityWithGuid && Guid.TryParse(_currentUser.Id, out var guidId))
            {
                creatorEntityWithGuid.CreatorId = guidId;
            }
            else if (entry.Entity is IMayHaveCreator<Guid?> creatorEntityWithNullableGuid && Guid.TryParse(_currentUser.Id, out var nullableGuidId))
            {
                creatorEntityWithNullableGuid.CreatorId = nullableGuidId;
            }
        }
    }

    protected virtual void ApplyAuditForModifiedEntity(EntityEntry entry)
    {
        if (entry.Entity is IHasModificationTime entityWithModifiedTime)
        {
            entityWithModifiedTime.LastModificationTime = _clock?.Now ?? DateTime.Now;
        }

        // Same order and Guid parse rule as for the creator id on added entities.
        if (_currentUser?.Id != null)
        {
            if (entry.Entity is IMayHaveModifier<string> modifierEntityWithString)
            {
                modifierEntityWithString.LastModifierId = _currentUser.Id;
            }
            else if (entry.Entity is IMayHaveModifier<Guid> modifierEntityWithGuid && Guid.TryParse(_currentUser.Id, out var guidId))
            {
                modifierEntityWithGuid.LastModifierId = guidId;
            }
            else if (entry.Entity is IMayHaveModifier<Guid?> modifierEntityWithNullableGuid && Guid.TryParse(_currentUser.Id, out var nullableGuidId))
            {
                modifierEntityWithNullableGuid.LastModifierId = nullableGuidId;
            }
        }
    }

    protected virtual void HandleSoftDelete(EntityEntry entry)
    {
        if (entry.Entity is ISoftDelete softDelete)
        {
            // Switching to Modified turns the DELETE into an UPDATE. EF Core marks every property
            // modified, so the whole row is written with IsDeleted set to true.
            entry.State = EntityState.Modified;
            softDelete.IsDeleted = true;

            if (entry.Entity is IDeletionAudited deletionAudited)
            {
                // The deleter id that follows uses the same order and Guid parse rule as the
                // creator and modifier ids.
                deletionAudited.DeletionTime = _clock?.Now ?? DateTime.Now;
                if (_currentUser?.Id != null)
                {
                    if (entry.Entity is IDeletionAudited<string> deleterEntityWithString)
                    {
                        deleterEntityWithString.DeleterId = _currentUser.Id;
                    }
                    else if (entry.Entity is IDeletionAudited<Guid> deleterEntityWithGuid && Guid.TryParse(_currentUser.Id, out var guidId))
                    {
                        deleterEntityWithGuid.DeleterId = guidId;
                    }
                    else if (entry.Entity is IDeletionAudited<Guid?> deleterEntityWithNullableGuid && Guid.TryParse(_currentUser.Id, out var nullableGuidId))
                    {
                        deleterEntityWithNullableGuid.DeleterId = nullableGuidId;
                    }
                }
            }
        }
    }

    protected virtual void HandleConcurrency(EntityEntry entry)
    {
        if (entry.Entity is IHasConcurrencyStamp concurrencyStampEntity)
        {
            // The token check uses the original stamp while this new one is written, so each
            // successful update changes the stamp that other readers hold.
            concurrencyStampEntity.ConcurrencyStamp = Guid.NewGuid().ToString("N");
        }
    }
}
