using EasilyFramework.Domain.Entities;

namespace BookStore;

/// <summary>
/// A book on sale; deleting it only marks it as deleted.
/// </summary>
public class Book : IEntity<Guid>, ISoftDelete
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    public decimal Price { get; set; }
    public bool IsDeleted { get; set; }
}
