// Stand-in for the PELDEBEX.Utils.Common library (not available here): XML files by XmlSerializer.
using System.IO;
using System.Xml.Serialization;

namespace PELDEBEX.Utils.Common
{
    public static class XmlUtils
    {
        public static T FromXmlFile<T>(this string file)
        {
            using (var stream = File.OpenRead(file))
            {
                return (T) new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public static void ToXmlFile(this object value, string file)
        {
            using (var stream = File.Create(file))
            {
                new XmlSerializer(value.GetType()).Serialize(stream, value);
            }
        }
    }
}
