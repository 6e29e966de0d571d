/*
 * Holds, per entity member name, the resource ids allowed to read that member, with a fallback
 * list for unconfigured members and a separate list of resources allowed at least one member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    public class ResourcesByMemberAccessRights<TClass>
    {
        private IEnumerable<string> _defaultValue;
        private IEnumerable<string> _resourcesWithAccessToAtLeastOneMember;
        /// <summary>
        /// Keyed by bare member name, so lookups ignore the declaring type.
        /// </summary>
        private readonly IDictionary<string, IEnumerable<string>> _resources;

        public ResourcesByMemberAccessRights()
        {
            _resources = new Dictionary<string, IEnumerable<string>>();
            _defaultValue = new List<string>();
            _resourcesWithAccessToAtLeastOneMember = new List<string>();
        }

        public void SetResourcesThatCanAccessMember<TMember>(
            Expression<Func<TClass, TMember>> memberLambdaExpression,
            IEnumerable<string> resourcesIds)
        {
            var propertyName = GetMember(memberLambdaExpression.Body).Name;
            // A repeat call replaces the entry; ToList copies the input and gives the List<string>
            // that the projection checker's Contains call needs.
            _resources[propertyName] = resourcesIds.ToList();
        }

        public void SetResourcesThatCanAccessNotConfiguredMembers(IEnumerable<string> resourcesIds)
        {
            _defaultValue = resourcesIds.ToList();
        }

        public IEnumerable<string> GetResourcesThatCanAccessMember(MemberInfo member)
        {
            _resources.TryGetValue(member.Name, out var value);
            // The fallback starts empty, so unconfigured members are readable by no resource until
            // it is set.
            return value ?? _defaultValue;
        }

        private static MemberInfo GetMember(Expression memberExpression)
        {
            if (memberExpression.NodeType == ExpressionType.MemberAccess)
            {
                return ((MemberExpression)memberExpression).Member;
            }

            // Only a direct member access body works; x => (object)x.Count has a Convert body and
            // throws.
            throw new NotSupportedException();
        }

        public IEnumerable<string> ResourcesThatCanAccessAtLeastOneMember
        {
            get
            {
                return _resourcesWithAccessToAtLeastOneMember;
            }

            set
            {
                _resourcesWithAccessToAtLeastOneMember = value.ToList();
            }
        }
    }
}
