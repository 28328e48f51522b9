/*
 * Describes one content item in one language, with its name, ancestor ids and a loaded flag. Every
 * property except IsLoaded carries DataMember, so IsLoaded is left out of data-contract
 * serialization, and the three-argument constructor leaves it false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EPiServer.LiveMonitor.Services.Models
{
    [DataContract]
    public class Node
    {
        [DataMember]
        public string ContentId { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string LanguageId { get; set; }
        public bool IsLoaded { get; set; }
        [DataMember]
        public IList<string> AncestorIdList { get; set; }

        public Node() { }

        public Node(string contentId, string name, string languageId) : this(contentId, name, languageId, false) { }

        public Node(string contentId, string name, string languageId, bool isLoaded)
        {
          ContentId = contentId;
          Name = name;
          LanguageId = languageId;
          IsLoaded = isLoaded;
        }

        /// <summary>
        /// A blank request language matches any node. Otherwise the comparison ignores case, so sv
        /// matches SV, and a node with a null LanguageId matches only a blank request.
        /// </summary>
        public bool IsValidFor(string languageId)
        {
            if(string.IsNullOrWhiteSpace(languageId))
            {
                return true;
            }

            return string.IsNullOrWhiteSpace(languageId) || languageId.Equals(LanguageId, StringComparison.OrdinalIgnoreCase);
        }

        public Node Clone()
        {
            return new Node(ContentId, Name, LanguageId, IsLoaded)
            {
              AncestorIdList = AncestorIdList
            };
        }
    }
}
