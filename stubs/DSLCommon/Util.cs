// Stand-in for the maker's DSLCommon library: settings, parameters and serialization.
using System.IO;
using System.Xml.Serialization;

namespace DSLCommon
{
    public static class Util
    {
        /// <summary>
        /// The settings passed through here are the code's hidden strings. This stand-in decodes
        /// nothing: it returns the value as written.
        /// </summary>
        public static string DecodeValue(string value)
        {
            return value;
        }
    }

    public static class Serializer
    {
        public static string SerializeObject<T>(T value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T DeserializeObject<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}

namespace DSLCommon.Parameters
{
    public class InputDataMigrate
    {
        public string guidempresa { get; set; }
        public bool searchonbackupdirectory { get; set; }
    }
}
