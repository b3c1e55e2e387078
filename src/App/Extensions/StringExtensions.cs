/*
 * Deserializes JSON with Newtonsoft and XML with XmlSerializer.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Plugin.AutoClosing.App.Extensions
{
    public static class StringExtensions
    {
        public static T FromJson<T>(this string source) where T : class => JsonConvert.DeserializeObject<T>(source);
        
        public static T FromXml<T>(this string value)
        {
            using (TextReader reader = new StringReader(value))
            {
                var serializer = new XmlSerializer(typeof(T));
                // With no resolver, external resources referenced by the XML are not fetched
                // during reading.
                var settings = new XmlReaderSettings { XmlResolver = null };
                XmlReader xmlReader = XmlReader.Create(reader, settings);
                return (T)serializer.Deserialize(xmlReader);
            }
        }
    }
}
