namespace EasilyFramework.EntityFrameworkCore.ReadWriteSplitting;

/// <summary>
/// EF Core 读写分离配置选项
/// </summary>
public class EfCoreReadWriteSplittingOptions
{
    /// <summary>
    /// 是否启用读写分离
    /// </summary>
    public bool Enabled { get; set; } = false;
    
    /// <summary>
    /// 主库连接字符串
    /// </summary>
    public string MasterConnectionString { get; set; } = null!;
    
    /// <summary>
    /// 从库连接字符串列表
    /// </summary>
    public List<string> SlaveConnectionStrings { get; set; } = new();
    
    /// <summary>
    /// 负载均衡策略
    /// </summary>
    public LoadBalancingStrategy LoadBalancingStrategy { get; set; }
    
    /// <summary>
    /// 只读操作是否自动使用NoTracking
    /// </summary>
    public bool AutoNoTrackingForReadOnly { get; set; } = true;
}
