/*
 * Configuration collection of theme entries under the themes element. It uses add and clear items
 * and a required defaultTheme attribute.
 */
using EPiServer.Configuration;
using EPiServer.LiveMonitor.Configuration;
using System.Configuration;

namespace EPiServer.LiveMonitor.Configuration
{
    [ConfigurationCollection(typeof(ThemeElement), AddItemName = "add", ClearItemsName = "clear", CollectionType = ConfigurationElementCollectionType.AddRemoveClearMap)]
    public class ThemeCollection : GenericConfigurationElementCollection<ThemeElement>
    {
        protected override string ElementName
        {
            get
            {
                return "themes";
            }
        }

        public void Add(ThemeElement element)
        {
            BaseAdd(element);
        }

        /// <summary>
        /// Read as given; this class never checks it against the names in the collection.
        /// </summary>
        [ConfigurationProperty("defaultTheme", IsRequired = true)]
        public string DefaultTheme
        {
            get
            {
                return (string)this["defaultTheme"];
            }
        }
    }
}
