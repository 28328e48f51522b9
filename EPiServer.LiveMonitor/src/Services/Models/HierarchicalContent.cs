/*
 * Builds a tree entry from a Node by copying its id and name and using the first entry of
 * AncestorIdList as the parent id, which is null when that list is empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.LiveMonitor.Services.Models
{
    public class HierarchicalContent
    {
        public string ContentId { get; set; }
        public string Name { get; set; }
        public string ParentContentId { get; set; }
        public bool HasChildren { get; set; }
        public IEnumerable<HierarchicalContent> Children { get; set; }

        public HierarchicalContent(Node content)
        {
            ContentId = content.ContentId;
            Name = content.Name;
            ParentContentId = content.AncestorIdList.FirstOrDefault();
        }
    }
}
