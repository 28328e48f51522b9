/*
 * Configuration element realtimeTransport holding the SignalR endpoint URL, which falls back to a
 * fixed path when left blank.
 */
using EPiServer.Configuration;
using EPiServer.LiveMonitor.Configuration;
using System.Configuration;

namespace EPiServer.LiveMonitor.Configuration
{
    public class RealtimeTransportElement : ConfigurationElementBase
    {
        public RealtimeTransportElement()
            : base("realtimeTransport")
        {
        }


        [ConfigurationProperty("signalrUrl", IsRequired = false, DefaultValue = "")]
        public string SignalRUrl
        {
            get
            {
                var url = ((string)this["signalrUrl"]);

                // An absent, empty or whitespace-only attribute (its default is "") gives
                // "/signalr", the standard SignalR route.
                if (string.IsNullOrWhiteSpace(url))
                {
                    return "/signalr";
                }
                return url;
            }
            set
            {
                this["signalrUrl"] = value;
            }
        }
    }
}
