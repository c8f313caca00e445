/*
 * Deserializes the XML file at the given path into T with XmlSerializer; malformed XML throws
 * InvalidOperationException.
 */
using System.IO;
using System.Xml.Serialization;

namespace solvetra.classes
{
    public class XmlToModelConverter
    {
        public T ConvertXmlToModel<T>(string xmlFilePath)
        {
            using (var reader = new StreamReader(xmlFilePath))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
