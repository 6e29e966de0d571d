/*
 * Rewrites a projection lambda over T so each property read directly off its parameter yields the
 * member type's default unless the entity's id is in that member's allowed-resource list. Member
 * reads and indexer calls built on a guarded property are rewrapped under the same test, so the
 * original chain runs only when the test passes.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    internal class QueryProjectionPolicyChecksInserterVisitor<T> : ExpressionVisitor
    {
        private readonly ResourcesByMemberAccessRights<T> _resourcesGroupedByMemberAccessRights;
        private readonly Expression<Func<T, string>> _resourceIdProperty;
        /// <summary>
        /// Parameter of the lambda being rewritten, set before each visit so the id property's body
        /// can be rebound to it.
        /// </summary>
        private ParameterExpression _lambdaParameterExpression;

        public QueryProjectionPolicyChecksInserterVisitor(
            ResourcesByMemberAccessRights<T> resourcesGroupedByMemberAccessRights,
            Expression<Func<T, string>> idProperty)
        {
            _resourcesGroupedByMemberAccessRights = resourcesGroupedByMemberAccessRights;
            _resourceIdProperty = idProperty;
        }

        public LambdaExpression InsertPolicyChecksInExpression(LambdaExpression expression)
        {
            _lambdaParameterExpression = expression.Parameters.First();
            return Visit(expression) as LambdaExpression;
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            var methodCallExpression = base.VisitMethodCall(node);

            // Only single-argument indexers such as p.Tags[0] lift the check; other calls keep the
            // conditional inside them, and an unchanged call needs no wrapping.
            if (!IsGetItemMethodCall(node) || methodCallExpression == node)
            {
                return methodCallExpression;
            }

            // The original node is wrapped, so the indexer runs on the unguarded member only when
            // the test passes.
            return UpdateStripMemberDataIfNotAuthorizedExpression(methodCallExpression as MethodCallExpression, node);
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            // For example p.Name becomes allowed.Contains(id(p)) ? p.Name : default, and the node
            // is not visited further.
            if (IsRootMemberExpression(node))
            {
                return CreateStripMemberDataIfNotAuthorizedExpression(node);
            }

            var memberExpression = base.VisitMember(node);

            // A changed child means a guarded property sits below, as in p.Address.City, which
            // becomes test ? p.Address.City : default.
            if (memberExpression != node)
            {
                return UpdateStripMemberDataIfNotAuthorizedExpression(memberExpression as MemberExpression, node);
            }

            return memberExpression;
        }

        private bool IsGetItemMethodCall(MethodCallExpression node)
        {
            return node.Method.Name == "get_Item" && node.Arguments.Count == 1;
        }

        private bool IsRootMemberExpression(MemberExpression node)
        {
            // Fields, and properties reached through another member or a constant, are not roots.
            return node.Member.MemberType == MemberTypes.Property && node.Expression?.NodeType == ExpressionType.Parameter;
        }

        private Expression CreateIsAllowedCall(MemberExpression node)
        {
            // The allowed list is embedded as a constant at rewrite time, so later configuration
            // changes do not reach this tree; its runtime type must be List<string> for Contains
            // to bind.
            return Expression.Call(
                Expression.Constant(_resourcesGroupedByMemberAccessRights.GetResourcesThatCanAccessMember(node.Member)),
                typeof(System.Collections.Generic.List<string>).GetMethod(nameof(System.Collections.Generic.List<string>.Contains)),
                ParameterReplacerVisitor.ReplaceParameterInExpression(_resourceIdProperty.Body, _lambdaParameterExpression));
        }

        private Expression CreateStripMemberDataIfNotAuthorizedExpression(MemberExpression node)
        {
            // Default gives null for reference types and zero or false for value types.
            return Expression.Condition(CreateIsAllowedCall(node), node, Expression.Default(node.Type));
        }

        private Expression UpdateStripMemberDataIfNotAuthorizedExpression(MemberExpression newNode, Expression parentNode)
        {
            // The test is lifted from the conditional built for the root member; with none below,
            // the rewritten node keeps the checks inside it.
            var test = GetPolicyCheckTest(newNode.Expression);
            return test == null ? newNode : Expression.Condition(test, parentNode, Expression.Default(parentNode.Type));
        }

        private Expression UpdateStripMemberDataIfNotAuthorizedExpression(MethodCallExpression newNode, Expression parentNode)
        {
            var test = GetPolicyCheckTest(newNode.Object);
            return test == null ? newNode : Expression.Condition(test, parentNode, Expression.Default(parentNode.Type));
        }

        private static Expression GetPolicyCheckTest(Expression child)
        {
            // The conditional may sit below instance calls made on the member, as in p.Name.Trim().
            while (child is MethodCallExpression call && call.Object != null)
            {
                child = call.Object;
            }

            return (child as ConditionalExpression)?.Test;
        }
    }
}
