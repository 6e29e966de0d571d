/*
 * Rewrites a LINQ expression tree so that each call testing whether a dictionary's Keys contain a
 * key becomes a direct ContainsKey call on that dictionary. The visitor walks the whole tree, and
 * every Contains call is checked against the pattern. A match needs a Keys member read from
 * Dictionary<TKey, TValue> or Dictionary<TKey, Dictionary<TKey, TValue>>, and an argument of type
 * TKey.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    /// <summary>
    /// Its only state is the TKey and TValue type arguments, so one instance can process any number
    /// of trees.
    /// </summary>
    public class DictionaryKeysContainsExpressionReplacer<TKey, TValue> : ExpressionVisitor
    {
        public Expression Modify(Expression expression)
        {
            return Visit(expression);
        }

        /// <summary>
        /// Non-matching calls go to the base visitor unchanged.
        /// </summary>
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            Expression modifiedNode;
            if (!TryReplaceKeysContain(node, out modifiedNode))
            {
                return base.VisitMethodCall(node);
            }
            // The children of the rewritten call are visited as well, so a matching call nested
            // inside the key argument is also rewritten.
            return base.VisitMethodCall((MethodCallExpression) modifiedNode);
        }

        private static bool TryReplaceKeysContain(MethodCallExpression node, out Expression expression)
        {
            expression = null;
            Expression member;
            Expression constant;
            if (!IsKeysContain(node, out member, out constant))
            {
                return false;
            }
            // ContainsKey is resolved by name on the type of the dictionary expression, with the
            // key expression as its only argument.
            expression = Expression.Call(member, "ContainsKey", null, constant);
            return true;
        }

        private static bool IsKeysContain(MethodCallExpression node, out Expression member, out Expression constant)
        {
            member = null;
            constant = null;
            // This matches Enumerable.Contains(source, value), the static extension form with two
            // arguments, and KeyCollection.Contains(value), the instance form with one.
            if (node.Method.Name != "Contains")
            {
                return false;
            }
            // A static call must have two arguments and an instance call one; any other count is
            // rejected.
            if (node.Arguments.Count != (node.Object == null ? 2 : 1))
            {
                return false;
            }
            // This is the receiver of the instance form or the source of the static form.
            Expression firstArgument = node.Object ?? node.Arguments[0];
            if (firstArgument.NodeType != ExpressionType.MemberAccess)
            {
                return false;
            }
            var memberExpression = firstArgument as MemberExpression;
            MemberInfo memberInfo = memberExpression?.Member;
            // The pattern is rejected when the member is not named Keys or was reflected from
            // neither accepted dictionary type.
            if (memberInfo == null || memberInfo.ReflectedType != typeof (Dictionary<TKey, TValue>) &&
                memberInfo.ReflectedType != typeof (Dictionary<TKey, Dictionary<TKey, TValue>>) ||
                memberInfo.Name != "Keys")
            {
                return false;
            }
            // This is the expression yielding the dictionary itself, the object whose Keys was
            // read.
            member = memberExpression.Expression;
            constant = node.Arguments[node.Arguments.Count - 1];
            // A key argument of any type other than TKey, for example a boxed object, leaves the
            // call as it is.
            return constant.Type == typeof (TKey);
        }
    }
}
