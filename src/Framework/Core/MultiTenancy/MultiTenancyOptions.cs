namespace EasilyFramework.Core.MultiTenancy;

/// <summary>
/// 多租户配置选项。
/// </summary>
public class MultiTenancyOptions
{
    /// <summary>
    /// 是否启用多租户（默认启用，与未配置时一致）
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}
