/*
 * Entry point for guarding a projection. Each call uses a fresh visitor, so the parameter recorded
 * for one expression does not carry into another call.
 */
using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    public static class QueryProjectionPolicyChecksInserter
    {
        public static LambdaExpression InsertPolicyChecksInProjection<T>(
            LambdaExpression expression,
            ResourcesByMemberAccessRights<T> resourcesGroupedByMemberAccessRights,
            Expression<Func<T, string>> idProperty)
        {
            return new QueryProjectionPolicyChecksInserterVisitor<T>(resourcesGroupedByMemberAccessRights, idProperty)
                .InsertPolicyChecksInExpression(expression);
        }
    }
}
