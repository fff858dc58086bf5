using System;
using System.IO;
using System.Xml.Serialization;

namespace ET.Core.Connectors.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Reads the text with XmlSerializer, the serializer PostAsXmlWithSerializerAsync writes with.
        /// Text holding an XML declaration is split at its closing "?>" and only what follows is read,
        /// so neither the declared encoding nor a line break before the declaration stops the read.
        /// </summary>
        public static T DeserializeFromXmlStringWithSplit<T>(this string xml)
        {
            if (xml.Contains("<?xml"))
            {
                xml = xml.Split(new[] { "?>" }, 2, StringSplitOptions.None)[1];
            }

            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
