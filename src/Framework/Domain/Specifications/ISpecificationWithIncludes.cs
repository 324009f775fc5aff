using System.Linq.Expressions;

namespace EasilyFramework.Domain.Specifications;

/// <summary>
/// A specification that also names the related data to load with its results.
/// </summary>
public interface ISpecificationWithIncludes<T> : ISpecification<T>
{
    IEnumerable<Expression<Func<T, object>>> Includes { get; }

    /// <summary>
    /// Navigation paths as text, such as "Author" or "Author.Books".
    /// </summary>
    IEnumerable<string> IncludeStrings { get; }
}
