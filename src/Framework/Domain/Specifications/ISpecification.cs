using System.Linq.Expressions;

namespace EasilyFramework.Domain.Specifications;

/// <summary>
/// A query rule that can be turned into a predicate.
/// </summary>
public interface ISpecification<T>
{
    Expression<Func<T, bool>> ToExpression();
}
