using System;
using System.Globalization;
using System.Xml;

namespace DatabaseEditor
{
    /// <summary>
    /// Reads attributes and element text of the database XML.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// Gives the attribute's text, or string.Empty when the attribute is missing.
        /// </summary>
        public static string GetAttribute(XmlNode node, string name)
        {
            return node.Attributes?[name]?.Value ?? string.Empty;
        }

        /// <summary>
        /// Converts the attribute's text with the invariant culture. Gives defaultValue when the
        /// attribute is missing or its text does not convert.
        /// </summary>
        public static T GetAttributeValue<T>(XmlNode node, string name, T defaultValue = default)
        {
            string text = GetAttribute(node, name);
            if (string.IsNullOrWhiteSpace(text))
            {
                return defaultValue;
            }

            try
            {
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Reads "true" or "false" in any case. Gives defaultValue when the attribute is missing or
        /// holds other text.
        /// </summary>
        public static bool GetAttributeValueBool(XmlNode node, string name, bool defaultValue = false)
        {
            return bool.TryParse(GetAttribute(node, name), out bool value) ? value : defaultValue;
        }

        /// <summary>
        /// Gives the element's text, as ParameterGroup.ToXml writes a group's name.
        /// </summary>
        public static string GetElementString(XmlNode node)
        {
            return node.InnerText;
        }
    }
}
