/*
 * Holds one named event bit of a parameter and converts it to and from an Event XML element whose
 * text is the name and whose attributes carry the bit index, the event type and an optional
 * comment.
 */
using System;
using System.Xml;
using System.Windows;


namespace DatabaseEditor
{
    public class ParameterEvent
    {
        public enum EventTypes { STATUS, LIMIT, ALARM, FAULT };

        /// <summary>
        /// Needs a running Application holding a SystemInfo resource; if none is found the cast
        /// yields null and reading Mode throws.
        /// </summary>
        public ParameterEvent()
        {
            SystemInfo si = Application.Current.TryFindResource("SystemInfo") as SystemInfo;
            IsDefault = si.Mode == UserMode.Advanced;
        }

        /// <summary>
        /// Returns null when the node cannot be read, for example a missing Type attribute or a
        /// name not in EventTypes, since Enum.Parse is case-sensitive here. The constructor runs
        /// outside the try, so its exceptions still propagate. isDefaultDb replaces the IsDefault
        /// set by the constructor.
        /// </summary>
        public static ParameterEvent FromXml(XmlNode node, bool isDefaultDb)
        {
            var pe = new ParameterEvent();
            try
            {
                pe.Name = node.FirstChild.Value;
                pe.EventType = (EventTypes)Enum.Parse(typeof(EventTypes), XmlHelper.GetAttribute(node, "Type"));
                pe.BitIndex = XmlHelper.GetAttributeValue<byte>(node, "BitIndex", 0);
                pe.IsDefault = isDefaultDb;
                pe.Comment = XmlHelper.GetAttribute(node, "Comment");
            }
            catch (Exception)
            {
                return null;
            }
            return pe;
        }

        /// <summary>
        /// Writes for example &lt;Event BitIndex="3" Type="ALARM"&gt;name&lt;/Event&gt;, adding
        /// Comment only when it has visible text; IsDefault is not written, as FromXml takes it
        /// from its isDefaultDb argument.
        /// </summary>
        public void ToXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Event");
            xmlWriter.WriteAttributeString("BitIndex", BitIndex.ToString());
            xmlWriter.WriteAttributeString("Type", EventType.ToString());
            if (!string.IsNullOrWhiteSpace(Comment))
            {
                xmlWriter.WriteAttributeString("Comment", Comment);
            }
            xmlWriter.WriteValue(Name);
            xmlWriter.WriteEndElement();
        }

        public string Name { get; set; }
        public EventTypes EventType { get; set; }
        public byte BitIndex { get; set; }
        public string Comment { get; set; }
        public bool IsDefault { get; set; }
    }
}
