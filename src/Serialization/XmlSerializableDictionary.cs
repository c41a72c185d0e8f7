/*
 * A Dictionary that XmlSerializer can read and write through IXmlSerializable. Each entry becomes
 * an item element holding a key element and a value element, each handled by its own XmlSerializer
 * for TKey or TValue. WriteXml emits items inside an element the caller has already opened, and
 * ReadXml consumes that element, adding each pair through Add.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace CounterExplorer.Serialization
{
    [XmlRoot("XmlSerializableDictionary")]
    public class XmlSerializableDictionary<TKey, TValue>
     : Dictionary<TKey, TValue>
     , IXmlSerializable
    {
        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            if (reader == null) return;

            //ключи и значения будут сериализованы отдельно
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // An empty container has no end tag, so the flag is read before Read moves past it,
            // and the method returns without calling ReadEndElement.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            // Each pass expects exactly item, key and value elements in that order, or
            // ReadStartElement throws; a repeated key makes Add throw.
            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                this.Add(key, value);

                reader.ReadEndElement();
                // This skips whitespace so the loop test sees either the next item or the
                // container's end tag.
                reader.MoveToContent();
            }
            // This consumes the container's closing tag, leaving the reader positioned after the
            // dictionary.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            if (writer == null) return;

            //ключи и значения будут сериализованы отдельно
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // The caller writes the container element itself; entries follow the dictionary's
            // enumeration order.
            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }

        #endregion
    }

}
