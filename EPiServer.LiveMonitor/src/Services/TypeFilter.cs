/*
 * Names a filter and accepts a type that equals, derives from or implements any of the allowed
 * types; with an empty list, IsAllowedType returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.LiveMonitor.Services
{
    public abstract class TypeFilter : ITypeFilter
    {
        public string Name { get; private set; }
        private IEnumerable<Type> AllowedTypes { get; set; }

        public TypeFilter(string name, IEnumerable<Type> allowedTypes)
        {
            Name = name;
            AllowedTypes = allowedTypes;
        }

        public virtual bool IsAllowedType(Type type)
        {
            return AllowedTypes.Any(t => t.IsAssignableFrom(type));
        }

    }
}
