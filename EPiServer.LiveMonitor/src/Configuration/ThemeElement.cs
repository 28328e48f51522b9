using EPiServer.Configuration;
using EPiServer.LiveMonitor.Configuration;
using System.Configuration;

namespace EPiServer.LiveMonitor.Configuration
{
    /// <summary>
    /// One theme entry in the configuration: an add element with a required name and an optional
    /// display name for the settings list.
    /// </summary>
    public class ThemeElement : ConfigurationElementBase
    {
        public ThemeElement()
            : base("add")
        {
        }

        [ConfigurationProperty("name", IsRequired = true)]
        public string Name
        {
            get
            {
                return (string)this["name"];
            }
            set
            {
                this["name"] = value;
            }
        }

        [ConfigurationProperty("displayName", IsRequired = false)]
        public string DisplayName
        {
            get
            {
                var ret = (string)this["displayName"];
                // An empty or missing display name falls back to Name, so every theme option in
                // ModuleHelper.GetThemes has visible text.
                return !string.IsNullOrEmpty(ret) ? ret : Name;
            }
            set
            {
                this["displayName"] = value;
            }
        }
    }
}
