using System;
using System.Linq.Expressions;
using System.Reflection;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    /// <summary>
    /// This class holds information about expressions in the following format:
    /// "p => p.Member.Equals(<Value>)" or "p => p.Member == <Value>".
    /// This class can be used by enumerables to research in their set for a specified item, since it simple checks for a member and a value
    /// of the member.
    /// </summary>
    /// <typeparam name="TMember">The return type of the member</typeparam>
    public class MemberEqualsToValueExpression<TMember>
    {
        public MemberEqualsToValueExpression(string memberName, TMember value)
        {
            MemberName = memberName;
            Value = value;
        }

        public string MemberName { get; }
        public TMember Value { get; }
    }

    public static class MemberEqualsToValueExpression
    {
        public static MemberEqualsToValueExpression<TMember> FromLinqExpression<TClass, TMember>(
            Expression<Func<TClass, bool>> memberEqualsValueLambdaExpression,
            Expression<Func<TClass, TMember>> memberLambdaExpression)
        {
            Expression body = memberEqualsValueLambdaExpression.Body;
            // Only a top-level equality is accepted, so "p.Id == x && ..." or "Equals(...)" throws
            // NotSupportedException.
            if (body.NodeType != ExpressionType.Equal)
            {
                throw new NotSupportedException();
            }

            var binaryExpression = body as BinaryExpression;
            var memberExpression = binaryExpression.Left as MemberExpression;
            Expression valueExpression = binaryExpression.Right;
            // The member may be on either side, so "x == p.Id" is accepted as well; a captured
            // variable or static member on the left is the value.
            if (memberExpression?.Expression == null || memberExpression.Expression is ConstantExpression)
            {
                memberExpression = binaryExpression.Right as MemberExpression;
                valueExpression = binaryExpression.Left;
            }

            if (memberExpression == null)
            {
                throw new NotSupportedException();
            }

            // Only member names are compared, not declaring types or the object they are read
            // from.
            if (memberExpression.Member.Name != GetMember(memberLambdaExpression.Body).Name)
            {
                throw new NotSupportedException();
            }

            try
            {
                System.Func<TMember> compiled =
                    Expression.Lambda<System.Func<TMember>>(Expression.Convert(valueExpression, typeof (TMember))).Compile();
                return new MemberEqualsToValueExpression<TMember>(memberExpression.Member.Name, compiled());
            }
            catch (Exception)
            {
                throw new NotSupportedException();
            }
        }

        private static MemberInfo GetMember(Expression memberExpression)
        {
            // Casts are unwrapped, so "(IItem)p).Id" resolves to Id.
            if (memberExpression.NodeType == ExpressionType.Convert)
            {
                return GetMember((memberExpression as UnaryExpression).Operand);
            }
            if (memberExpression.NodeType == ExpressionType.MemberAccess)
            {
                return (memberExpression as MemberExpression).Member;
            }
            throw new NotSupportedException();
        }
    }
}
