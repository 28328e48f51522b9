/*
 * Renders the monitor view either as a full page reached from the CMS menu or in embedded mode,
 * passing the mode flag and the requested node ids to the view.
 */
using EPiServer.LiveMonitor.Helpers;
using EPiServer.Shell.Navigation;
using System.Web.Mvc;

namespace EPiServer.LiveMonitor.Controllers
{
    public class MonitorController : Controller
    {
        /// <summary>
        /// Request validation is switched off for this action, so nodeIds reaches RenderView as
        /// sent and is only JavaScript-escaped there.
        /// </summary>
        [ValidateInput(false)]
        [MenuItem("/global/cms/livemonitor", Text = "Live Monitor")]
        public ActionResult Index(string nodeIds)
        {
            ViewData["EmbeddedMode"] = "false";
            return RenderView(nodeIds);
        }

        public ActionResult Embedded(string nodeIds)
        {
            ViewData["EmbeddedMode"] = "true";
            return RenderView(nodeIds);
        }

        private ActionResult RenderView(string nodeIds)
        {
            // Null becomes an empty string so the escaping call always has a string to work on.
            if (string.IsNullOrEmpty(nodeIds))
            {
                nodeIds = string.Empty;
            }
            ViewData["SpecificNodeIds"] = nodeIds.EscapeJSONSpecialCharacters();
            return View();
        }
    }
}
