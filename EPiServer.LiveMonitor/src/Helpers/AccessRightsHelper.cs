/*
 * Checks whether the current principal has access to a path below this module's root path.
 */
using EPiServer.Security;
using EPiServer.Web;

namespace EPiServer.LiveMonitor.Helpers
{
    public class AccessRightsHelper
    {
        public static bool HasModulePathAccess(string modulePath)
        {
            return PrincipalInfo.Current.HasPathAccess(UriUtil.Combine(ModuleHelper.MyModulePath, modulePath));
        }
    }
}
