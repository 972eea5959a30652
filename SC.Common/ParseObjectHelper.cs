/*
 * Converts objects to and from XML with XmlSerializer, either as a string or as a file. Each call
 * builds its serializer from the declared type T, and the file writer overwrites any file already
 * at the path.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace SC.Common
{
    /// <summary>
    /// XML serialization of objects to strings and files.
    /// </summary>
    public static class ParseObjectHelper
    {
        public static string XMLSerializeObject<T>(T obj)
        {
            using (StringWriter writer = new StringWriter())
            {
                // The XML declaration says utf-16, because a StringWriter reports UTF-16 as its
                // encoding.
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static void XMLSerializeObjectToFile<T>(T obj, string path)
        {
            using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
            }
        }

        public static T XMLDeserializeObjectFromFile<T>(string path)
        {
            using (StreamReader reader = new StreamReader(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
