using System.Data;

namespace EasilyFramework.Uow;

/// <summary>
/// 工作单元选项
/// </summary>
public class UnitOfWorkOptions
{
    /// <summary>
    /// 是否开启事务
    /// </summary>
    public bool IsTransactional { get; set; }

    /// <summary>
    /// 事务隔离级别；为空时由数据库提供器决定
    /// </summary>
    public IsolationLevel? IsolationLevel { get; set; }
}
