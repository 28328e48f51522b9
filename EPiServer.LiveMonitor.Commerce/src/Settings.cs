/*
 * Caches the simple name of the assembly containing this class.
 */
using System.Reflection;

namespace EPiServer.LiveMonitor.Commerce
{
    public static class Settings
    {
        public static readonly string ExecutingAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
    }
}
