/*
 * Serves CMS content items as Node objects, looked up by a content id string and a language.
 * Single lookups and child listings go through the injected content repository, then
 * IsAllowedToDisplay screens each item (not the waste basket, accepted by a type filter, currently
 * published) before ConvertToNode turns it into a Node. ConvertToNode keeps Nodes in a dictionary
 * keyed by content link plus language, shared by all callers and guarded by locking on the
 * instance; DataFactory page delete and move events empty it.
 */
using EPiServer.Core;
using EPiServer.LiveMonitor.Services.Models;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Hosting;

namespace EPiServer.LiveMonitor.Services.DataAccess
{
    [ServiceConfiguration(typeof(IContentRepository))]
    public class ContentRepository : IContentRepository
    {
        private readonly EPiServer.IContentRepository _contentRepository = ServiceLocator.Current.GetInstance<EPiServer.IContentRepository>();
        private IEnumerable<TypeFilter> _typeFilters;
        private readonly DataFactory _dataFactory = DataFactory.Instance;
        private readonly Dictionary<string, Node> _contentCache = new Dictionary<string, Node>();

        /// <summary>
        /// The chained constructor stores the repository and every registered TypeFilter; this body
        /// then subscribes to the page events.
        /// </summary>
        public ContentRepository() : this(ServiceLocator.Current.GetInstance<EPiServer.IContentRepository>(), ServiceLocator.Current.GetAllInstances<TypeFilter>().ToList())
        {
            _dataFactory.DeletedPage += ClearCache;
            _dataFactory.MovedPage += ClearCache;
        }

        private ContentRepository(EPiServer.IContentRepository contentRepository, IEnumerable<TypeFilter> typeFilters)
        {
            _contentRepository = contentRepository;
            _typeFilters = typeFilters;
        }

        public virtual Node GetContent(string contentId, string languageId)
        {
            ContentReference contentLink;
            // An id that doesn't parse gives null, and so does an item that fails
            // IsAllowedToDisplay, unlike the placeholder node returned on an EPiServerException.
            if (!ContentReference.TryParse(contentId, out contentLink))
            {
                return null;
            }
            try
            {
                var content = _contentRepository.Get<IContent>(contentLink, LanguageSelector.Fallback(languageId, true));
                return content != null && IsAllowedToDisplay(content) ? ConvertToNode(content, languageId) : null;
            }
            catch (EPiServerException)
            {
                // Handle cases where the requested node doesn't exists in current language branch
                return new Node
                {
                    ContentId = contentId,
                    Name = "Error loading node: " + contentId
                };
            }
        }

        public virtual IList<Node> GetChildren(string parentId, string languageId)
        {
            ContentReference parentRef;
            // An unparsable parent id gives an empty list rather than null; hidden children are
            // dropped, so the list can be shorter than the real child count.
            if (!ContentReference.TryParse(parentId, out parentRef))
            {
                return new List<Node>();
            }
            return
                _contentRepository.GetChildren<IContent>(parentRef, LanguageSelector.Fallback(languageId, false))
                    .Where(c => IsAllowedToDisplay(c))
                    .Select(c => ConvertToNode(c, languageId))
                    .ToList();
        }

        private bool IsAllowedToDisplay(IContent content)
        {
            // With no TypeFilter registered, Any is false and nothing is shown.
            return content.ContentLink != ContentReference.WasteBasket &&
                   _typeFilters.Any(t => t.IsAllowedType(content.GetType()))
                   && CheckPublishedStatus(content, PagePublishedStatus.Published);
        }

        /// <summary>
        /// Evaluates if an page complies with requested publish status
        /// </summary>
        /// <param name="content"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        private bool CheckPublishedStatus(IContent content, PagePublishedStatus status)
        {
            var page = content as IVersionable;
            var now = DateTime.Now;

            // Content that isn't IVersionable is rejected before the status argument is checked,
            // so even Ignore gives false for it.
            if (page == null) return false;

            // Ignore status
            if (status == PagePublishedStatus.Ignore)
            {
                return true;
            }

            // Never ok if page is pending publication
            if (page.IsPendingPublish)
            {
                return false;
            }

            // Check for Published status
            if (page.Status != VersionStatus.Published)
            {
                return false;
            }

            // IsAllowedToDisplay always passes Published, which runs both date checks:
            // StartPublish tomorrow fails, StopPublish yesterday fails, both unset passes.
            if (status >= PagePublishedStatus.PublishedIgnoreStopPublish)
            {
                // If start publish has a value, it must be in the past
                if (page.StartPublish.HasValue && page.StartPublish > now)
                {
                    return false;
                }

                // If required, check also Stop publish
                if (status >= PagePublishedStatus.Published)
                {
                    // If the stop publish has no value, it has no stop publish date, so it is ok to show
                    if (page.StopPublish.HasValue && page.StopPublish < now)
                    {
                        return false;
                    }

                    // The page check out as published (not expired).
                }
            }

            return true;
        }

        private Node ConvertToNode(IContent content, string languageId)
        {
            Node node;
            var refId = content.ContentLink.ToString();
            // The link text followed by the language, so "5" and "en" give "5en", one entry per
            // item and language.
            var key = refId + languageId;
            lock (this)
            {
                if (_contentCache.TryGetValue(key, out node))
                {
                    return node;
                }
            }
            // Built outside the lock because GetAncestors queries the repository; two callers
            // missing at once may both build it, and the later write wins.
            node = new Node(refId, content.Name, languageId)
            {
                AncestorIdList = _contentRepository.GetAncestors(content.ContentLink).Select(c => c.ContentLink.ToString()).ToList()
            };
            // The read above, the write and the clear all take the lock.
            lock (this)
            {
                _contentCache[key] = node;
            }
            return node;
        }

        /// <summary>
        /// Any delete or move clears every entry, since the ancestor lists of many cached nodes can
        /// change.
        /// </summary>
        private void ClearCache(object sender, PageEventArgs e)
        {
            lock (this)
            {
                _contentCache.Clear();
            }
        }
    }
}
