using System.Data;
using Microsoft.Extensions.DependencyInjection;

namespace EasilyFramework.Uow;

/// <summary>
/// 默认工作单元管理器。每次开启都从容器解析一个新的 IUnitOfWork。
/// </summary>
public class UnitOfWorkManager : IUnitOfWorkManager
{
    private readonly IServiceProvider _serviceProvider;
    private readonly AsyncLocal<IUnitOfWork?> _current = new();

    public UnitOfWorkManager(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public IUnitOfWork? Current => _current.Value;

    public IUnitOfWork Begin(bool isTransactional = false, IsolationLevel? isolationLevel = null)
    {
        var unitOfWork = _serviceProvider.GetRequiredService<IUnitOfWork>();
        unitOfWork.Options.IsTransactional = isTransactional;
        unitOfWork.Options.IsolationLevel = isolationLevel;

        // Begin and Dispose run synchronously in the caller's flow, so the values set here are
        // seen by the caller; a unit begun inside another one hands the outer one back on dispose.
        var outer = _current.Value;
        _current.Value = unitOfWork;
        unitOfWork.Disposed += (_, _) => _current.Value = outer;

        return unitOfWork;
    }
}
