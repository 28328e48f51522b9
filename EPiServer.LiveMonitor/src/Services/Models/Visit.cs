/*
 * Holds where a visitor is and where they came from. Setting IP runs a blocking reverse DNS lookup
 * and stores the host name in Domain; any failure, including a null or unresolvable address, sets
 * Domain to the localized unknown text instead.
 */
using System;
using System.Net;
using EPiServer.Framework.Localization;

namespace EPiServer.LiveMonitor.Services.Models
{
    public class Visit
    {
        private string _ip;

        public Node CurrentContent { get; set; }
        public string Referrer { get; set; }
        public string Domain { get; private set; }
        public string IP
        {
            get { return _ip; }
            set
            {
                _ip = value;
                try
                {
                    var entry = Dns.GetHostEntry(_ip);
                    Domain = entry.HostName;
                }
                catch (Exception)
                {
                    Domain = LocalizationService.Current.GetString("/livemonitor/text/unknown");
                }
            }
        }
    }
}
