namespace EasilyFramework.Domain.Shared.Dtos;

/// <summary>
/// 分页结果：一页的数据和筛选后的总数。
/// </summary>
public class PagedResultDto<T>
{
    /// <summary>
    /// The number of rows that match, over all pages.
    /// </summary>
    public long TotalCount { get; }

    public List<T> Items { get; }

    public PagedResultDto(long totalCount, List<T> items)
    {
        TotalCount = totalCount;
        Items = items;
    }
}
