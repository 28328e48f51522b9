/*
 * Holds this assembly's simple name, read once when the class is first used.
 */
using System.Reflection;

namespace EPiServer.LiveMonitor.CMS
{
    public static class Settings
    {
        public static readonly string ExecutingAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
    }
}
