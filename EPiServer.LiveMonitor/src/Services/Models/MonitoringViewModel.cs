/*
 * Keeps the in-memory state of live visitors, keyed by visitor id, and of the content nodes they
 * view, keyed by content id and language. AddOrUpdateVisitor attaches each hit to a new or
 * existing Visitor through a shared Node. AddOrUpdateNode later marks nodes loaded and fills in
 * their names, and only visitors on loaded nodes show up in OnlineVisitors or HistoryVisitors.
 * ClearInactiveVisitors removes visitors past the history timeout, and every dictionary access
 * runs under _lockObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.LiveMonitor.Configuration;

namespace EPiServer.LiveMonitor.Services.Models
{
    public class MonitoringViewModel
    {
        private static readonly double _visitorActiveEntryTimeout = LiveMonitorSection.Instance.VisitorActiveEntryTimeout;
        private static readonly double _visitorHistoryEntryTimeout = LiveMonitorSection.Instance.VisitorHistoryEntryTimeout;

        private Dictionary<string, Visitor> _allVisitors;
        /// <summary>
        /// Display number for the next new visitor. It runs from 1 to 1000 and then wraps to 1, so
        /// numbers repeat after 1000 new visitors.
        /// </summary>
        private int _visitorNumber = 1;
        private readonly Dictionary<Tuple<string, string> , Node> _allNodes = new Dictionary<Tuple<string, string>, Node>();

        private readonly object _lockObject = new object();

        /// <summary>
        /// Visitors seen within the active timeout whose node is loaded; for example, with a
        /// timeout of 5 at 10:00 this is anyone active since 9:55. The result is a list copied
        /// under the lock.
        /// </summary>
        public IList<Visitor> OnlineVisitors
        {
            get
            {
                var inactivityThresholdTime = DateTime.Now.AddMinutes(-_visitorActiveEntryTimeout);
                lock (_lockObject)
                {
                    return _allVisitors.Values.Where(v => v.LastActivity >= inactivityThresholdTime && v.Visit.CurrentContent.IsLoaded).ToList();
                }
            }
        }

        /// <summary>
        /// Visitors past the active timeout that ClearInactiveVisitors has not yet removed at the
        /// history timeout, again only on loaded nodes.
        /// </summary>
        public IList<Visitor> HistoryVisitors
        {
            get
            {
                var inactivityThresholdTime = DateTime.Now.AddMinutes(-_visitorActiveEntryTimeout);
                lock (_lockObject)
                {
                    return _allVisitors.Values.Where(v => v.LastActivity < inactivityThresholdTime && v.Visit.CurrentContent.IsLoaded).ToList();
                }
            }
        }

        private MonitoringViewModel(Dictionary<string, Visitor> allVisitors)
        {
            _allVisitors = allVisitors;
        }

        public MonitoringViewModel() : this(new Dictionary<string, Visitor>()) { }
      
        /// <summary>
        /// The new model shares the Visitor objects but has its own dictionary and an empty node
        /// map, so it suits reading, not feeding further hits.
        /// </summary>
        public MonitoringViewModel GetFilteredInstance(string language)
        {
            lock (_lockObject)
            {
                return new MonitoringViewModel(_allVisitors.Values
                    .Where(v => v.Visit.CurrentContent.IsValidFor(language))
                    .ToDictionary(v => v.Id, v => v));
            }
        }

        /// <summary>
        /// Returns null both for an unknown visitor and for one whose current node is in another
        /// language.
        /// </summary>
        public string GetRecentVisitedContentId(string visitorId, string language)
        {
            Visitor visitor;
            lock (_lockObject)
            {
                if (_allVisitors.TryGetValue(visitorId, out visitor))
                {
                    if(!visitor.Visit.CurrentContent.IsValidFor(language))
                    {
                        return null;
                    }
                  return visitor.Visit.CurrentContent.ContentId;
                }
            }
            return null;
        }

        public void ClearInactiveVisitors()
        {

            var deathThresholdTime = DateTime.Now.AddMinutes(-_visitorHistoryEntryTimeout);
            lock (_lockObject)
            {
                // ToList builds the list of matches first, because removing from a Dictionary
                // while enumerating its values would throw.
                foreach (var deceased in _allVisitors.Values.Where(v => v.LastActivity < deathThresholdTime).ToList())
                {
                    _allVisitors.Remove(deceased.Id);
                }
            }
        }

        public void AddOrUpdateVisitor(MonitoringData data)
        {
            Visitor visitor;

            lock (_lockObject)
            {
                var node = GetOrCreateNode(data);
                // A new visitor takes the current number. A known visitor gets a fresh
                // LastActivity, the new PropertyBag and the new node, while its Number, Referrer
                // and IP keep their first values.
                if (!_allVisitors.TryGetValue(data.VisitorId, out visitor))
                {
                    visitor = new Visitor(_visitorNumber, node, data);
                    _allVisitors[visitor.Id] = visitor;
                    _visitorNumber = (_visitorNumber >= 1000) ? 1 : _visitorNumber + 1;
                }
                else
                {
                    visitor.LastActivity = DateTime.Now;
                    visitor.PropertyBag = data.PropertyBag;
                    visitor.Visit.CurrentContent = node;
                }
            }
        }

        /// <summary>
        /// A new key stores the given object itself. An existing entry is updated in place, so
        /// every Visitor already pointing to that Node sees the new name and loaded flag.
        /// </summary>
        public void AddOrUpdateNode(Node node)
        {
            Node existingNode;
            var nodeKey = new Tuple<string, string>(node.ContentId, node.LanguageId);
            var wasAlreadyLoaded = false;

            lock (_lockObject)
            {
                if(!_allNodes.TryGetValue(nodeKey, out existingNode))
                {
                    node.IsLoaded = true;
                    _allNodes[nodeKey] = node;
                }
                else
                {
                    wasAlreadyLoaded = existingNode.IsLoaded;
                    existingNode.Name = node.Name;
                    existingNode.IsLoaded = true;
                    existingNode.AncestorIdList = node.AncestorIdList;
                }

                // We're updating _allNodes given an empty language. We say it's an invariant
                // loading. As such, we'll make all nodes with this id loaded and we'll update
                // everything with the same name and ancestor id list.

                if(String.IsNullOrEmpty(node.LanguageId) && !wasAlreadyLoaded)
                {
                    // Runs only on the first invariant load and updates every language variant of
                    // this id, the invariant entry included.
                    foreach(var n in _allNodes.Where(n => n.Key.Item1 == node.ContentId))
                    {
                        n.Value.IsLoaded = true;
                        n.Value.Name = node.Name;
                        n.Value.AncestorIdList = node.AncestorIdList;
                    }
                }
            }
        }

        /// <summary>
        /// For a hit on content 42 in sv, it tries (42, sv), then (42, null), and stores the result
        /// under (42, sv) so later hits find it on the first lookup.
        /// </summary>
        private Node GetOrCreateNode(MonitoringData data)
        {
            Node node;
            var contentKey = new Tuple<string, string>(data.NodeId, data.LanguageId);
            var noLanguageKey = new Tuple<string, string>(data.NodeId, null);

            if (!_allNodes.TryGetValue(contentKey, out node))
            {
                // Even if there is no information about a node it probably exist in
                // the invariant language, we use that as node in order not to have
                // to ask the database for the name of the node.

                if (_allNodes.TryGetValue(noLanguageKey, out node))
                {
                    // The clone keeps the invariant node's name and loaded flag and shares the
                    // same AncestorIdList object.
                    node = node.Clone();
                    node.LanguageId = data.LanguageId;
                }
                else
                {
                    // If we neither know the exact language nor the invariant instance
                    // create it and let the browser set the name

                    node = new Node(data.NodeId, data.NodeId, data.LanguageId);
                }
                
                // A newly created node has its id as its name and is not loaded, so its visitors
                // stay out of both visitor lists until AddOrUpdateNode marks it loaded.
                _allNodes[contentKey] = node;
            }

            return node;
        }
    }
}
