/*
 * Builds paths and URLs for this module's resources and reads the enabled languages. It also turns
 * the configured themes, animations and languages into JSON arrays of option objects for the
 * monitor screen's script.
 */
using EPiServer.DataAbstraction;
using EPiServer.LiveMonitor.Configuration;
using EPiServer.LiveMonitor.Helpers;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.LiveMonitor.Helpers
{
    public static class ModuleHelper
    {
        public const string PublicVirtualPath = "/util/LiveMonitor/";

        public static string MyModulePath
        {
            get
            {
                // An empty relative path yields the module's root resource path.
                return Paths.ToResource(typeof(ModuleHelper), string.Empty);
            }
        }

        public static string DefaultLanguageID
        {
            get
            {
                ILanguageBranchRepository languageBranchRepository = ServiceLocator.Current.GetInstance<ILanguageBranchRepository>();
                // Uses the first enabled language branch as the default.
                return languageBranchRepository.LoadFirstEnabledBranch().LanguageID;
            }
        }

        public static string ToClientResource(string virtualPath)
        {
            return Paths.ToClientResource(typeof(ModuleHelper), virtualPath);
        }

        public static string ToPublicClientResource(string virtualPath)
        {
            // Makes the path app-relative: "Scripts/x.js" becomes "~/Scripts/x.js".
            if (!virtualPath.StartsWith("~/"))
            {
                virtualPath = "~/" + virtualPath;
            }

            return ToClientResource(virtualPath);
        }

        public static string ToResource(string virtualPath)
        {
            return Paths.ToResource(typeof(ModuleHelper), virtualPath);
        }

        public static string ToPhysicalVPP(string virtualpath)
        {
            // Joins the protected root and the given path with a backslash and turns every forward
            // slash into a backslash, so "a/b" becomes "{root}\a\b".
            return string.Format("{0}\\{1}", Paths.ProtectedRootPath, virtualpath).Replace('/', '\\');
        }

        public static string ToPhysicalVPPResource(string virtualpath)
        {
            // Strips the protected root from the module path first, because ToPhysicalVPP prepends
            // it again.
            return ToPhysicalVPP(ToResource("").Replace(Paths.ProtectedRootPath, "") + "\\" + virtualpath).Replace('/', '\\');
        }

        public static string ToPhysicalVPPClientResource(string virtualpath)
        {
            return ToPhysicalVPP(ToClientResource("").Replace(Paths.ProtectedRootPath, "") + "\\" + virtualpath).Replace('/', '\\');
        }

        public static IList<LanguageBranch> GetEnabledLanguages()
        {
            ILanguageBranchRepository languageBranchRepository = ServiceLocator.Current.GetInstance<ILanguageBranchRepository>();
            return languageBranchRepository.ListEnabled();
        }
        public static string GetThemes()
        {
            // Each theme becomes {val: Name, text: DisplayName}; DisplayName falls back to Name.
            return LiveMonitorSection.Instance.Themes.OfType<ThemeElement>().Select(t => new { val = t.Name, text = t.DisplayName }).ToArray().GetJsonString();
        }

        public static string GetAnimations()
        {
            // Only the animation names are sent, as a plain string array.
            return LiveMonitorSection.Instance.Animations.OfType<AnimationElement>().Select(a => a.Name).ToArray().GetJsonString();
        }

        public static string GetLanguages()
        {
            // Each enabled language becomes {val: LanguageID, text: Name}.
            return GetEnabledLanguages().OfType<LanguageBranch>().Select(l => new { val = l.LanguageID, text = l.Name }).ToArray().GetJsonString();
        }
    }
}
