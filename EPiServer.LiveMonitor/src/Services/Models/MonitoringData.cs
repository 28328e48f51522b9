/*
 * Carries one page hit: the visitor, the content node and language, the visitor's address and
 * referrer, and extra key/value pairs. The parameterless constructor creates an empty PropertyBag
 * and stamps VisitDate with local time, and the full constructor chains to it, so both paths get
 * those defaults.
 */
using System;
using System.Collections.Generic;
using EPiServer.Data;

namespace EPiServer.LiveMonitor.Services.Models
{
    public class MonitoringData
    {
        public Identity Id { get; set; }
        public string VisitorId { get; set; }
        public string VisitorHostAddress { get; set; }
        public DateTime VisitDate { get; set; }
        public string NodeId { get; set; }
        public string PreviousNodeId { get; set; }
        public string Referrer { get; set; }
        public string LanguageId { get; set; }
        public Dictionary<string, string> PropertyBag { get; set; }

        public MonitoringData()
        {
            PropertyBag = new Dictionary<string, string>();
            VisitDate = DateTime.Now;
        }

        public MonitoringData(string visitorId, string nodeId, string languageId, string visitorHostAddress, string referrer)
            : this()
        {
            VisitorId = visitorId;
            VisitorHostAddress = visitorHostAddress;
            NodeId = nodeId;
            LanguageId = languageId;
            Referrer = referrer;
        }

        public bool IsValid()
        {
            // A hit counts as valid only when both the visitor id and the node id are non-blank;
            // language, address and referrer may be missing.
            return !string.IsNullOrWhiteSpace(VisitorId) && !string.IsNullOrWhiteSpace(NodeId);
        }
    }
}
