/*
 * Configuration collection of animation entries under the animations element. It uses add and
 * clear items and a required defaultAnimation attribute.
 */
using EPiServer.Configuration;
using EPiServer.LiveMonitor.Configuration;
using System.Configuration;

namespace EPiServer.LiveMonitor.Configuration
{
    [ConfigurationCollection(typeof(AnimationElement), AddItemName = "add", ClearItemsName = "clear", CollectionType = ConfigurationElementCollectionType.AddRemoveClearMap)]
    public class AnimationCollection : GenericConfigurationElementCollection<AnimationElement>
    {
        protected override string ElementName
        {
            get
            {
                return "animations";
            }
        }

        public void Add(AnimationElement element)
        {
            BaseAdd(element);
        }

        /// <summary>
        /// Read as given; this class never checks it against the names in the collection.
        /// </summary>
        [ConfigurationProperty("defaultAnimation", IsRequired = true)]
        public string DefaultAnimation
        {
            get
            {
                return (string)this["defaultAnimation"];
            }
        }
    }
}
