/*
 * Lets a Dictionary round-trip through XmlSerializer. WriteXml writes one item element per entry
 * inside the root element the serializer has opened, and ReadXml reads them back. Each key and
 * value goes through a nested XmlSerializer for its type.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace IxneVia.Client.CommonUtils.Utils
{
    /// <summary>
    /// A dictionary that XmlSerializer can write and read, as &lt;item&gt;&lt;key/&gt;&lt;value/&gt;&lt;/item&gt; elements.
    /// </summary>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        private const string kItem = "item";
        private const string kKey = "key";
        private const string kValue = "value";

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // The flag must be read before Read moves past the start tag. An empty <dictionary/>
            // has no end tag, so returning here keeps ReadEndElement from meeting the wrong node.
            bool isEmpty = reader.IsEmptyElement;
            reader.Read();
            if (isEmpty)
            {
                return;
            }

            reader.MoveToContent();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                // Each item must hold key before value; any other order or element name makes
                // these reads throw an XmlException.
                reader.ReadStartElement(kItem);
                reader.ReadStartElement(kKey);
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement(kValue);
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                // The indexer lets a repeated key keep its last value instead of throwing.
                this[key] = value;
                reader.MoveToContent();
            }

            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement(kItem);
                writer.WriteStartElement(kKey);
                // The nested serializer writes its own element for the key, such as <string>,
                // inside <key>; the same happens for the value.
                keySerializer.Serialize(writer, pair.Key);
                writer.WriteEndElement();
                writer.WriteStartElement(kValue);
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}
