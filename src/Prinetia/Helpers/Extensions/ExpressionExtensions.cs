/*
 * Joins two boolean predicates with AndAlso or OrElse into one lambda over the left predicate's
 * parameter, so a query provider sees a single parameter throughout.
 */
using System.Linq.Expressions;

namespace Prinetia.Helpers.Extensions;

/// <summary>
/// Joins two predicates into one over the left one's parameter, so a LINQ provider sees a single lambda.
/// </summary>
public static class ExpressionExtensions
{
    public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        => Join(left, right, Expression.AndAlso);

    public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        => Join(left, right, Expression.OrElse);

    private static Expression<Func<T, bool>> Join<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right, Func<Expression, Expression, BinaryExpression> join)
    {
        // The right body still refers to its own parameter object; without the swap, the new
        // lambda would contain an unbound parameter, and Compile or a provider would reject it.
        var body = new ParameterReplacer(right.Parameters[0], left.Parameters[0]).Visit(right.Body);
        return Expression.Lambda<Func<T, bool>>(join(left.Body, body), left.Parameters);
    }

    private sealed class ParameterReplacer(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
    {
        /// <summary>
        /// Matches by reference, so only that exact parameter object is replaced; parameters of
        /// nested lambdas stay as they are.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
    }
}
