/*
 * Configuration element monitoringTarget holding one required contentId attribute, kept as a
 * string with "1" as its declared default.
 */
using EPiServer.Configuration;
using EPiServer.LiveMonitor.Configuration;
using System.Configuration;

namespace EPiServer.LiveMonitor.Configuration
{
    public class MonitoringTargetElement : ConfigurationElementBase
    {
        public MonitoringTargetElement()
            : base("monitoringTarget")
        {
        }

        [ConfigurationProperty("contentId", IsRequired = true, DefaultValue = "1")]
        public string ContentId
        {
            get
            {
                return (string)this["contentId"];
            }
            set
            {
                this["contentId"] = value;
            }
        }
    }
}
