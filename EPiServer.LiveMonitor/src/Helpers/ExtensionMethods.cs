/*
 * Serialises any object to a JSON string using the serializer the service locator returns for the
 * application/json content type.
 */
using EPiServer.Framework.Serialization;
using EPiServer.ServiceLocation;
using System.IO;
using System.Text;

namespace EPiServer.LiveMonitor.Helpers
{
    public static class ExtensionMethods
    {
        public static string GetJsonString(this object value)
        {
            var serializer = ServiceLocator.Current.GetInstance<IObjectSerializerFactory>().GetSerializer("application/json");
            var sb = new StringBuilder();
            serializer.Serialize(new StringWriter(sb), value);
            return sb.ToString();
        }
    }
}
