/*
 * Turns content ids into Node objects for a language, showing only content that is outside the
 * waste basket, accepted by a registered ITypeFilter and currently published. GetContent,
 * GetChildren and GetSpecificChildren load content through the repository, filter it with
 * IsAllowedToDisplay and convert it with ConvertToNode, which caches one node per id and language.
 * GetSpecificChildren and GetMaxPreloadedLevel walk ancestor chains from a given root down to
 * requested nodes, so a tree can be opened along the paths to them. The cache is shared by all
 * callers under a lock on the instance and is emptied whenever content is deleted or moved.
 */
using EPiServer.Core;
using EPiServer.LiveMonitor.Services.Models;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.LiveMonitor.Services.DataAccess
{
    [ServiceConfiguration(typeof(ILiMoContentRepository), Lifecycle = ServiceInstanceScope.Singleton)]
    public class LiMoContentRepository : ILiMoContentRepository
    {
        /// <summary>
        /// Assigned here through the service locator, then reassigned by the private constructor
        /// that the public one chains to.
        /// </summary>
        private EPiServer.IContentRepository _contentRepository = ServiceLocator.Current.GetInstance<EPiServer.IContentRepository>();

        private readonly DataFactory _dataFactory = DataFactory.Instance;
        /// <summary>
        /// Keyed by content id plus language id; every read and write in this class locks on the
        /// instance.
        /// </summary>
        private readonly Dictionary<string, Node> _contentCache = new Dictionary<string, Node>();

        public LiMoContentRepository()
            : this(ServiceLocator.Current.GetInstance<EPiServer.IContentRepository>())
        {
            // Both handlers are attached to the shared DataFactory instance, so a delete or move
            // of any content empties this entire cache rather than single entries.
            _dataFactory.DeletedContent += ContentDeleted;
            _dataFactory.MovedContent += ContentMoved;
        }

        void ContentMoved(object sender, ContentEventArgs e)
        {
            ClearCache();
        }

        void ContentDeleted(object sender, DeleteContentEventArgs e)
        {
            ClearCache();
        }

        LiMoContentRepository(EPiServer.IContentRepository contentRepository)
        {
            _contentRepository = contentRepository;
        }

        public virtual Node GetContent(string contentId, string languageId)
        {
            ContentReference contentLink;
            if (ContentReference.TryParse(contentId, out contentLink))
            {
                try
                {
                    // Passes true to Fallback, whereas the child and ancestor lookups pass false.
                    // Null or non-displayable content returns null, as does an unparseable id.
                    var content = _contentRepository.Get<IContent>(contentLink, LanguageSelector.Fallback(languageId, true));
                    if (content != null && IsAllowedToDisplay(content))
                    {
                        return ConvertToNode(content, languageId);
                    }
                }
                catch (EPiServerException)
                {
                    // A repository exception becomes a placeholder node holding the id and an
                    // error name. It bypasses ConvertToNode, so it is never cached and has no
                    // ancestor list.
                    return new Node { ContentId = contentId, Name = "Error loading node: " + contentId };
                }
            }
            return null;
        }

        public virtual IEnumerable<Node> GetChildren(string parentId, string languageId)
        {
            var visibleChildren = GetVisibleChildren(parentId, languageId);
            // Select is lazy, so each node is converted and cached only when the caller enumerates
            // the result.
            return visibleChildren.Select(c => ConvertToNode(c, languageId));
        }

        public virtual IEnumerable<Node> GetSpecificChildren(string rootContentId, string parentId, string[] specificChildIds, string languageId)
        {
            var visibleSpecificChildren = GetVisibleSpecificChildren(rootContentId, GetContentLink(parentId), specificChildIds, languageId);
            return visibleSpecificChildren.Select(c => ConvertToNode(c, languageId));
        }

        public virtual int GetMaxPreloadedLevel(string rootContentId, string[] specificChildIds, string languageId, int fallbackPreloadedLevel)
        {
            LanguageSelector languageSelector = LanguageSelector.Fallback(languageId, false);
            // Ids that do not resolve, or whose content is not displayable, are left out. This
            // query is lazy and runs again for both Any and Max.
            IEnumerable<ContentReference> specificChildrenReferences = specificChildIds
                .Select(x => GetContentLink(x)).Where(y => y != null &&
                    IsAllowedToDisplay(_contentRepository.Get<IContent>(y, languageSelector)));

            if (specificChildrenReferences.Any() == false)
            {
                //if specificChildIds no children found, default return 1
                return 1;
            }

            // The level is the longest chain from the root plus one: a deepest chain of 3 entries
            // gives 4. A maximum of 0 means no requested node has the root in its chain.
            int max = specificChildrenReferences.Max(x => GetContentAncestorsWithRoot(rootContentId, x, languageSelector).Count());
            if (max == 0)
            {
                //if specificChildIds are not decendant of root node return the default preloaded level
                return fallbackPreloadedLevel;
            }

            return max + 1;
        }

        private IEnumerable<IContent> GetVisibleChildren(string parentId, string languageId)
        {
            ContentReference parentContentLink;
            if (!ContentReference.TryParse(parentId, out parentContentLink))
            {
                return Enumerable.Empty<IContent>();
            }

            return _contentRepository.GetChildren<IContent>(
                parentContentLink,
                LanguageSelector.Fallback(languageId, false))
                .Where(c => IsAllowedToDisplay(c));
        }

        private IEnumerable<IContent> GetVisibleSpecificChildren(string rootContentId, ContentReference parentContentLink, string[] specificNodeIds, string languageId)
        {
            var children = new List<IContent>();
            LanguageSelector languageSelector = LanguageSelector.Fallback(languageId, false);
            foreach (var specificNodeId in specificNodeIds)
            {
                ContentReference specificContentLink = GetContentLink(specificNodeId);
                if (ContentReference.IsNullOrEmpty(specificContentLink))
                {
                    continue;
                }

                IContent specificChildContent = _contentRepository.Get<IContent>(specificContentLink, languageSelector);
                if (specificChildContent == null || !IsAllowedToDisplay(specificChildContent))
                {
                    continue;
                }

                // The chain entry whose parent is parentContentLink is the child that lies on the
                // way down to the requested node; Contains keeps each such child only once.
                var ancestorOrSelfNode = GetContentAncestorsWithRoot(rootContentId, specificContentLink, languageSelector)
                    .Where(x => x.ParentLink.CompareToIgnoreWorkID(parentContentLink)).FirstOrDefault();
                if (ancestorOrSelfNode != null)
                {
                    if (!children.Contains(ancestorOrSelfNode))
                    {
                        children.Add(ancestorOrSelfNode);
                    }

                    continue;
                }

                // When the chain has no such entry, the requested node is searched for among the
                // parent's direct children and added only if it is one of them.
                var selfNode = _contentRepository.GetChildren<IContent>(parentContentLink, languageSelector)
                    .Where(x => x.ContentLink.CompareToIgnoreWorkID(specificContentLink)).FirstOrDefault();
                if (selfNode != null && !children.Contains(selfNode))
                {
                    children.Add(selfNode);
                }
            }

            return children.Where(c => IsAllowedToDisplay(c));
        }

        private bool IsAllowedToDisplay(IContent content)
        {
            if (content == null)
            {
                return false;
            }
            var typeFilters = ServiceLocator.Current.GetAllInstances<ITypeFilter>();
            // With no ITypeFilter registered, Any returns false and nothing is displayed.
            return content.ContentLink != ContentReference.WasteBasket &&
                   typeFilters.Any(t => t.IsAllowedType(content.GetType())) &&
                   CheckPublishedStatus(content, EPiServer.Core.PagePublishedStatus.Published);
        }


        private bool CheckPublishedStatus(IContent content, PagePublishedStatus status)
        {
            // Content that does not implement IVersionable is never treated as published.
            var versionable = content as EPiServer.Core.IVersionable;
            if (versionable == null)
                return false;
            if (status != PagePublishedStatus.Ignore)
            {
                DateTime now = DateTime.Now;
                if (versionable.IsPendingPublish)
                    return false;
                if (versionable.Status != VersionStatus.Published)
                    return false;
                // The start-date check applies to statuses at or above PublishedIgnoreStopDate and
                // the stop-date check to those at or above Published. Both compare against local
                // time.
                if (status >= PagePublishedStatus.PublishedIgnoreStopDate && versionable.StartPublish.HasValue && versionable.StartPublish.Value > now)
                    return false;
                if (status >= PagePublishedStatus.Published)
                {
                    DateTime? stopPublish = versionable.StopPublish;
                    if (stopPublish.HasValue && stopPublish.Value < now)
                        return false;
                }
            }
            return true;
        }

        private Node ConvertToNode(IContent content, string languageId)
        {
            Node cachedNode;
            string contentId = content.ContentLink.ToString();
            // The key is a plain concatenation: for example, id 12 with language en gives 12en.
            string cacheKey = contentId + languageId;

            // The lock is released while the node is built, so two threads may build the same
            // node, and the later write replaces the earlier one. On a hit, callers receive the
            // cached instance itself.
            lock (this)
            {
                if (_contentCache.TryGetValue(cacheKey, out cachedNode))
                {
                    return cachedNode;
                }
            }

            var node = new Node(contentId, content.Name, languageId);
            {
                node.AncestorIdList = _contentRepository.GetAncestors(content.ContentLink).Select(c => c.ContentLink.ToString()).ToList();
            }
            lock (this)
            {
                _contentCache[cacheKey] = node;
            }

            return node;
        }

        private void ClearCache()
        {
            lock (this)
            {
                _contentCache.Clear();
            }
        }

        private IEnumerable<IContent> GetContentAncestorsWithRoot(string rootContentId, ContentReference contentLink, ILanguageSelector languageSelector)
        {
            var ancestors = GetContentAncestors(contentLink, languageSelector);
            var root = _contentRepository.Get<IContent>(GetContentLink(rootContentId));
            // IndexOf relies on equality between the fetched root and the chain entries, and a
            // chain without the root gives an empty result. Skip and Take keep everything from the
            // root onward: index 1 in a list of 4 keeps 3 entries.
            var index = ancestors.ToList().IndexOf(root);
            if (index < 0)
            {
                return Enumerable.Empty<IContent>();
            }
            var count = ancestors.Count() - index;
            return ancestors.Skip(index).Take(count);
        }


        private IEnumerable<IContent> GetContentAncestors(ContentReference contentLink, ILanguageSelector languageSelector)
        {
            var emptyAncestors = Enumerable.Empty<IContent>();
            var ancestors = _contentRepository.GetAncestors(contentLink);
            try
            {
                if (ancestors.Any())
                {
                    // The site root is located among the raw ancestors before they are re-fetched
                    // by ContentGuid in the selector's language, because that re-fetch can yield
                    // nulls.
                    ContentReference rootContentLink = SiteDefinition.Current.RootPage;
                    IContent rootContent = ancestors.FirstOrDefault(x => x.ContentLink.CompareToIgnoreWorkID(rootContentLink));
                    ancestors = ancestors.Where(x => x.ContentGuid.CompareTo(Guid.Empty) != -1);
                    ancestors = ancestors.Select(x => _contentRepository.Get<IContent>(x.ContentGuid, languageSelector.Language));
                    int nullcount = ancestors.Where(x => x == null).Count();
                    ancestors = ancestors.Where(x => x != null);
                    // When the site root is among the ancestors, one null is tolerated, and the
                    // root, loaded without a language, is placed first in the reversed list.
                    // Without the root, any null discards the whole chain.
                    if (rootContent != null)
                    {
                        if (nullcount > 1)
                        {
                            return emptyAncestors;
                        }
                        var list = ancestors.Reverse().ToList();
                        list.Insert(0, _contentRepository.Get<IContent>(rootContentLink));

                        return list;
                    }
                    if (nullcount > 0)
                    {
                        return emptyAncestors;
                    }

                    return ancestors.Reverse();
                }
            }
            catch
            {
                return emptyAncestors;
            }
            return emptyAncestors;
        }

        private ContentReference GetContentLink(string contentId)
        {
            ContentReference contentLink;
            // Null is returned for an unparseable id, an empty reference, or content the
            // repository cannot load.
            if (!ContentReference.TryParse(contentId, out contentLink))
            {
                return null;
            }
            if (ContentReference.IsNullOrEmpty(contentLink))
            {
                return null;
            }

            IContent content;
            if (!_contentRepository.TryGet<IContent>(contentLink, out content))
            {
                return null;
            }

            return contentLink;
        }
    }
}
