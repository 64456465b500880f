/*
 * Shared helpers the test classes import with using static. Add builds a parameter as the editor
 * does and appends it to a database; Xml parses text into a document.
 */
using System;
using System.Xml;
using DatabaseEditor;

namespace DatabaseEditor.Tests
{
    /// <summary>
    /// Builds parameters the way the editor does, without loading a file.
    /// </summary>
    internal static class TestData
    {
        public static Parameter Add(ParameterDatabaseWrapper db, string name, ushort pid,
            string actual = "0", string def = "0", string max = "100", bool custom = false)
        {
            var p = new Parameter(name, pid, new WeakReference<ParameterDatabaseWrapper>(db));
            p.Max = max;
            p.ActualValue = actual;
            p.DefaultValue = def;
            if (custom)
            {
                p.MakeCustom();
            }
            db.Parameters.Add(p);
            return p;
        }

        public static XmlDocument Xml(string text)
        {
            var doc = new XmlDocument();
            // Drops a leading byte order mark character so it cannot break parsing.
            doc.LoadXml(text.TrimStart('\uFEFF'));
            return doc;
        }
    }
}
