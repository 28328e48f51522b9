/*
 * One animation entry in the configuration: an add element whose required name is the value
 * ModuleHelper.GetAnimations sends to the client.
 */
using EPiServer.Configuration;
using System.Configuration;

namespace EPiServer.LiveMonitor.Configuration
{
    public class AnimationElement : ConfigurationElementBase
    {
        public AnimationElement()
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
    }
}
