using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation
{
    /// <summary>
    /// XmlSerializer helpers for the messages exchanged with the ConfigMgr handler.
    /// </summary>
    public static class XmlSerializerEx
    {
        /// <summary>
        /// The object as XML text, with no XML declaration (and so no encoding named).
        /// </summary>
        public static string SerializeWithoutUTFEncoding(object obj)
        {
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, settings))
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
            }
            return text.ToString();
        }

        /// <summary>
        /// Writes the object as UTF-8 XML to the stream, which stays open.
        /// </summary>
        public static void SerialiseToUTF8Stream(object obj, Stream stream)
        {
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
            using (var writer = XmlWriter.Create(stream, settings))
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
            }
        }

        public static T Deserialize<T>(string s)
        {
            using (var reader = new StringReader(s))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static T Deserialize<T>(Stream s)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(s);
        }
    }
}
