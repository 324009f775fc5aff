using System.Data;

namespace EasilyFramework.Uow;

/// <summary>
/// 工作单元管理器：开启工作单元，并提供当前的工作单元。
/// </summary>
public interface IUnitOfWorkManager
{
    /// <summary>
    /// The unit of work of the current async flow, or null outside one.
    /// </summary>
    IUnitOfWork? Current { get; }

    /// <summary>
    /// Begins a unit of work that stays current for the caller's async flow until it is disposed.
    /// </summary>
    IUnitOfWork Begin(bool isTransactional = false, IsolationLevel? isolationLevel = null);
}
