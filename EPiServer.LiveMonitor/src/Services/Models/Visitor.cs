/*
 * Represents one tracked visitor with a display number, last activity time and a Visit. The main
 * constructor stamps local time, reuses the hit's PropertyBag dictionary as is, and sets Visit.IP,
 * which triggers the DNS lookup, so constructing a Visitor can block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using EPiServer.Core;

namespace EPiServer.LiveMonitor.Services.Models
{
    public class Visitor
    {
        public string Id { get; private set; }
        public int Number { get; private set; }
        public DateTime LastActivity { get; set; }
        public Dictionary<string, string> PropertyBag { get; set; }
        public Visit Visit { get; set; }

        public Visitor() { }

        public Visitor(int number, Node currentNode, MonitoringData data)
        {
            Id = data.VisitorId;
            Number = number;
            LastActivity = DateTime.Now;
            PropertyBag = data.PropertyBag;
            Visit = new Visit
            {
                CurrentContent = currentNode,
                Referrer = data.Referrer,
                IP = data.VisitorHostAddress
            };
        }
    }
}
