/*
 * Serializes objects to JSON with Newtonsoft and to XML with XmlSerializer.
 */
using System.IO;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace Plugin.AutoClosing.App.Extensions
{
    public static class ObjectExtensions
    {
        public static string ToJson(this object source, Formatting formatting = Formatting.Indented)
        {
            // With reference loops ignored, a member that would close a cycle is left out rather
            // than causing a throw. Null members are still written.
            var settings = new JsonSerializerSettings
            {
                Formatting = formatting,
                NullValueHandling = NullValueHandling.Include,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                PreserveReferencesHandling = PreserveReferencesHandling.None,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };

            // A null source gives an empty string, not the JSON literal null.
            return source != null ? JsonConvert.SerializeObject(source, settings) : string.Empty;
        }

        /// <summary>
        /// The serializer is built for the static type T, not the runtime type of source.
        /// </summary>
        public static string ToXml<T>(this T source) where T : class
        {
            var serializer = new XmlSerializer(typeof(T));

            using (var textWriter = new StringWriter())
            {
                serializer.Serialize(textWriter, source);
                return textWriter.ToString();
            }
        }
    }
}
