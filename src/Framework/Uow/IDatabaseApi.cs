namespace EasilyFramework.Uow;

/// <summary>
/// One database that takes part in a unit of work, such as an EF Core context and its transaction.
/// </summary>
public interface IDatabaseApi
{
}
