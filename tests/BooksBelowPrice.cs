using System.Linq.Expressions;
using EasilyFramework.Domain.Specifications;

namespace BackEnd.Tests;

/// <summary>
/// Books cheaper than a price, with the related data a caller asks for.
/// </summary>
public class BooksBelowPrice : ISpecificationWithIncludes<Book>
{
    private readonly int _price;

    public BooksBelowPrice(int price) => _price = price;

    public IEnumerable<Expression<Func<Book, object>>> Includes { get; init; } = [];
    public IEnumerable<string> IncludeStrings { get; init; } = [];

    public Expression<Func<Book, bool>> ToExpression() => b => b.Price < _price;
}
