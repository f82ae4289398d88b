// Stand-in for the Serialize.Linq package, which the registry does not serve: turns an expression tree into
// a tree of plain nodes that can travel to the service, and back into an expression there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Serialize.Linq.Nodes;

namespace Serialize.Linq.Nodes
{
    /// <summary>
    /// One node of an expression: its kind and type, the member or parameter it names, the
    /// constant it holds and its operands.
    /// </summary>
    public sealed class ExpressionNode
    {
        public ExpressionType NodeType { get; set; }
        public Type Type { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
        public ExpressionNode[] Operands { get; set; }

        internal static ExpressionNode From(Expression expression)
        {
            switch (expression)
            {
                case null:
                    return null;
                case LambdaExpression lambda:
                    return Node(lambda, null, null, new[] { lambda.Body }.Concat(lambda.Parameters));
                case ParameterExpression parameter:
                    return Node(parameter, parameter.Name, null);
                case MemberExpression member:
                    return Node(member, member.Member.Name, null, member.Expression);
                case ConstantExpression constant:
                    return Node(constant, null, constant.Value);
                case UnaryExpression unary:
                    return Node(unary, null, null, unary.Operand);
                case BinaryExpression binary:
                    return Node(binary, null, null, binary.Left, binary.Right);
                default:
                    throw new NotSupportedException(string.Format("{0} expressions are not supported.", expression.NodeType));
            }
        }

        private static ExpressionNode Node(Expression expression, string name, object value, params IEnumerable<Expression> operands)
        {
            return new ExpressionNode
            {
                NodeType = expression.NodeType,
                Type = expression.Type,
                Name = name,
                Value = value,
                Operands = operands.Select(From).ToArray()
            };
        }

        /// <summary>
        /// Builds the expression that this node stands for.
        /// </summary>
        public Expression<TDelegate> ToExpression<TDelegate>()
        {
            return (Expression<TDelegate>)Build(new Dictionary<string, ParameterExpression>());
        }

        private Expression Build(Dictionary<string, ParameterExpression> parameters)
        {
            switch (NodeType)
            {
                case ExpressionType.Lambda:
                    return Expression.Lambda(Type, Operands[0].Build(parameters),
                        Operands.Skip(1).Select((operand) => (ParameterExpression)operand.Build(parameters)));
                case ExpressionType.Parameter:
                    if (!parameters.TryGetValue(Name, out ParameterExpression parameter))
                    {
                        parameters[Name] = parameter = Expression.Parameter(Type, Name);
                    }
                    return parameter;
                case ExpressionType.MemberAccess:
                    return Expression.PropertyOrField(Operands[0].Build(parameters), Name);
                case ExpressionType.Constant:
                    return Expression.Constant(Value, Type);
                default:
                    return Operands.Length == 1
                        ? Expression.MakeUnary(NodeType, Operands[0].Build(parameters), Type)
                        : Expression.MakeBinary(NodeType, Operands[0].Build(parameters), Operands[1].Build(parameters));
            }
        }
    }
}

namespace Serialize.Linq.Extensions
{
    public static class ExpressionExtensions
    {
        /// <summary>
        /// The node tree of the expression; null gives null.
        /// </summary>
        public static ExpressionNode ToExpressionNode(this Expression expression)
        {
            return ExpressionNode.From(expression);
        }
    }
}
