// Stand-in for the maker's Torritix.Obviria.FrameworkCore assembly: joins predicate expressions.
using System;
using System.Linq.Expressions;

namespace Torritix.Obviria.FrameworkCore
{
    public static class ObjectExtension
    {
        /// <summary>
        /// Joins two predicates into one expression over a single parameter; a null operand means
        /// no condition.
        /// </summary>
        public static class ExpressionOperator
        {
            public static Expression<Predicate<T>> And<T>(Expression<Predicate<T>> left, Expression<Predicate<T>> right)
            {
                return Join(left, right, Expression.AndAlso);
            }

            public static Expression<Predicate<T>> Or<T>(Expression<Predicate<T>> left, Expression<Predicate<T>> right)
            {
                return Join(left, right, Expression.OrElse);
            }

            private static Expression<Predicate<T>> Join<T>(Expression<Predicate<T>> left, Expression<Predicate<T>> right,
                Func<Expression, Expression, BinaryExpression> join)
            {
                if (left == null || right == null)
                {
                    return left ?? right;
                }

                ParameterExpression parameter = left.Parameters[0];
                Expression rightBody = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
                return Expression.Lambda<Predicate<T>>(join(left.Body, rightBody), parameter);
            }

            private sealed class ParameterReplacer : ExpressionVisitor
            {
                private readonly ParameterExpression _From;
                private readonly ParameterExpression _To;

                public ParameterReplacer(ParameterExpression from, ParameterExpression to)
                {
                    _From = from;
                    _To = to;
                }

                protected override Expression VisitParameter(ParameterExpression node)
                {
                    return node == _From ? _To : node;
                }
            }
        }
    }
}
