/*
 * Reads content as Node models by string id and language: a single node, its children, and the
 * children that lie along given specific child ids beneath a root.
 */
using System.Collections.Generic;
using EPiServer.LiveMonitor.Services.Models;

namespace EPiServer.LiveMonitor.Services.DataAccess
{
    public interface ILiMoContentRepository
    {
        Node GetContent(string contentLinkID, string languageId);

        IEnumerable<Node> GetChildren(string parentId, string languageId);

        /// <summary>
        /// Returns how many levels to preload; the caller supplies a fallback level.
        /// </summary>
        int GetMaxPreloadedLevel(string rootContentId, string[] specificChildIds, string languageId, int fallbackPreloadedLevel);

        IEnumerable<Node> GetSpecificChildren(string rootContentId, string parentId, string[] specificChildIds, string languageId);
    }
}
