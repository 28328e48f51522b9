/*
 * Decides which types may be tracked.
 */
namespace EPiServer.LiveMonitor.Services
{
    using System;

    public interface ITypeFilter
    {
        bool IsAllowedType(Type type);
    }
}
