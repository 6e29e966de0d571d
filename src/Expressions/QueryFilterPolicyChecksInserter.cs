using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    public static class QueryFilterPolicyChecksInserter
    {
        /// <summary>
        /// This method inserts a check in the body of the lambda expression.
        /// </summary>
        /// <param name="expression">The expression to modified.</param>
        /// <param name="resourcesGroupedByMemberAccessRights">Resource ids grouped by access right.</param>
        /// <returns>The modified lambda expression.</returns>
        public static LambdaExpression InsertPolicyChecksInFilter<T>(LambdaExpression expression,
            ResourcesByMemberAccessRights<T> resourcesGroupedByMemberAccessRights, Expression<System.Func<T, string>> idProperty)
        {
            return new QueryFilterPolicyChecksInserterVisitor<T>(resourcesGroupedByMemberAccessRights, idProperty)
                .InsertPolicyChecksInExpression(expression);
        }
    }

    internal class QueryFilterPolicyChecksInserterVisitor<T> : ExpressionVisitor
    {
        private readonly ResourcesByMemberAccessRights<T> _resourcesGroupedByMemberAccessRights;
        private readonly Expression<System.Func<T, string>> _resourceIdProperty;
        private ParameterExpression _lambdaParameterExpression;

        /// <summary>
        /// Holds the boolean nodes being visited; the top entry may be swapped for a node that has
        /// the checks added.
        /// </summary>
        private Stack<Expression> BooleanExpressionContexts { get; set; }

        public QueryFilterPolicyChecksInserterVisitor(ResourcesByMemberAccessRights<T> resourcesGroupedByMemberAccessRights,
            Expression<System.Func<T, string>> idProperty)
        {
            _resourcesGroupedByMemberAccessRights = resourcesGroupedByMemberAccessRights;
            _resourceIdProperty = idProperty;
            BooleanExpressionContexts = new Stack<Expression>();
        }

        public LambdaExpression InsertPolicyChecksInExpression(LambdaExpression expression)
        {
            _lambdaParameterExpression = expression.Parameters.First();
            return Visit(expression) as LambdaExpression;
        }

        public override Expression Visit(Expression node)
        {
            if (node == null)
            {
                return node;
            }

            if (node.Type == typeof (bool))
            {
                // Every bool-typed node is pushed on entry and popped on exit, so the stack
                // mirrors the nesting of boolean nodes.
                BooleanExpressionContexts.Push(node);
            }

            Expression result = base.Visit(node);

            // Here we are leaving the current node and since we are here, we
            // processed all its childrens, therefore we need to pop it 
            // from the stack if the current node is of boolean type.
            // If a new expression was created during processing, it replaces the current node.
            if (node.Type == typeof (bool))
            {
                Expression currentNode = BooleanExpressionContexts.Pop();
                // A different instance on top means a check was added to this node; the checks
                // then wrap the node as base.Visit returned it, with its children's checks.
                if (!ReferenceEquals(currentNode, node))
                {
                    return ReplaceCheckedNode(currentNode, node, result);
                }
            }

            return result;
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            // Don't add checks unless we are inside a boolean expression (ex: ==)
            if (BooleanExpressionContexts.Count == 0)
            {
                return base.VisitMember(node);
            }
            if (!IsRootMemberExpression(node))
            {
                return base.VisitMember(node);
            }
            return AddPolicyCheckToCurrentBooleanExpression(node);
        }

        private bool IsRootMemberExpression(MemberExpression node)
        {
            // Only direct properties of the lambda's own parameter count, such as p.Name; p.A.B
            // gets a check only for p.A.
            return node.Member.MemberType == MemberTypes.Property && node.Expression?.NodeType == ExpressionType.Parameter &&
                   ReferenceEquals(node.Expression, _lambdaParameterExpression);
        }

        private Expression CreateIsAllowedCall(MemberExpression node)
        {
            // Builds "allowedIds.Contains(id(p))", with the id selector moved onto the filter's
            // parameter.
            return Expression.Call(Expression.Constant(_resourcesGroupedByMemberAccessRights.GetResourcesThatCanAccessMember(node.Member)),
                typeof(List<string>).GetMethod(nameof(List<string>.Contains)),
                ParameterReplacerVisitor.ReplaceParameterInExpression(_resourceIdProperty.Body, _lambdaParameterExpression));
        }

        private Expression AddPolicyCheckToCurrentBooleanExpression(MemberExpression node)
        {
            if (BooleanExpressionContexts.Count == 0)
            {
                throw new InvalidOperationException();
            }

            Expression currBooleanExpression = BooleanExpressionContexts.Pop();

            // The check comes first, so AndAlso short-circuits before reading the member; several
            // members in one node give nested AndAlso checks.
            BooleanExpressionContexts.Push(Expression.AndAlso(CreateIsAllowedCall(node), currBooleanExpression));

            // The member is returned as it is; the change is carried only through the stack.
            return node;
        }

        private static Expression ReplaceCheckedNode(Expression checkedNode, Expression node, Expression result)
        {
            // Walks down the AndAlso checks built around node and puts result in its place.
            if (ReferenceEquals(checkedNode, node))
            {
                return result;
            }

            var check = (BinaryExpression)checkedNode;
            return check.Update(check.Left, null, ReplaceCheckedNode(check.Right, node, result));
        }
    }
}
