namespace EasilyFramework.Core.DataFiltering;

/// <summary>
/// Tells whether a data filter, named by its marker interface such as ISoftDelete, is on.
/// </summary>
public interface IDataFilter
{
    bool IsEnabled<TFilter>();
}
