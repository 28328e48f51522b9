/*
 * Contract for fetching one content Node, and a parent's child Nodes, by id and language.
 */
using EPiServer.LiveMonitor.Services.Models;
using System.Collections.Generic;

namespace EPiServer.LiveMonitor.Services.DataAccess
{
    public interface IContentRepository
    {
        Node GetContent(string contentLinkID, string languageId);
        IList<Node> GetChildren(string parentId, string languageId);
    }
}
