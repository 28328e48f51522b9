/*
 * Returns the module's localized strings for the current UI culture as nested JSON. Each key below
 * the module's root key is split on slashes into lowercased levels so client script can reach
 * texts by path.
 */
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Web.Mvc;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Mvc;

namespace EPiServer.LiveMonitor.Controllers
{
    public class ResourcesController : Controller
    {
        [CompressFilter]
        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult GetJsonResources()
        {
            // Resolves the full root resource key for "livemonitor"; its length is what gets
            // stripped from each item's key.
            string resourceKey = new ResourceKeyHandler().TransformResourceKey("livemonitor");

            CultureInfo uiCulture = CultureInfo.CurrentUICulture;

            JsonDataResult result = new JsonDataResult();
            result.Data = GetResourceDictionary(resourceKey, uiCulture);
            // MVC blocks JSON responses to GET by default, and this action only accepts GET.
            result.JsonRequestBehavior = JsonRequestBehavior.AllowGet;

            return result;
        }

        private Dictionary<string, object> GetResourceDictionary(string resourceKey, CultureInfo culture)
        {
            var prefixLength = resourceKey.Length;
            char[] separator = { '/' };
            IEnumerable<ResourceItem> resourceItems = ServiceLocator.Current
                .GetInstance<LocalizationService>()
                .GetAllStringsByCulture(resourceKey, culture);

            var retVal = new Dictionary<string, object>();
            foreach (var resourceItem in resourceItems)
            {
                IDictionary<string, object> currentDict = retVal;
                // Assumes each key starts with the root prefix. A remainder of "/Gadget/Title"
                // gives ["Gadget", "Title"], which is stored as retVal["gadget"]["title"].
                var keyParts = resourceItem.Key.Remove(0, prefixLength).Split(separator, StringSplitOptions.RemoveEmptyEntries);
                for (int index = 0; index < keyParts.Length; index++)
                {
                    var part = keyParts[index].ToLowerInvariant();
                    if (index + 1 == keyParts.Length)
                    {
                        // leaf
                        currentDict.Add(part, resourceItem.Value);
                    }
                    else if (currentDict.ContainsKey(part))
                    {
                        // collapse
                        currentDict = currentDict[part] as Dictionary<string, object>;
                        // The existing entry is a string, so the key is used both as a text and as
                        // a group.
                        if (currentDict == null)
                        {
                            throw new ApplicationException("Resource key exists both as a leaf and as a parent. Key: " + resourceItem.Key);
                        }
                    }
                    else
                    {
                        // child
                        var childDict = new Dictionary<string, object>();
                        // The first key to reach this level creates it, and later keys reuse it
                        // through the branch above.
                        currentDict.Add(part, childDict);
                        currentDict = childDict;
                    }
                }
            }
            return retVal;
        }

    }
}
