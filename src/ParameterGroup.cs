/*
 * Represents a named group of parameter ids that can nest child groups, forming a tree. The
 * display Name is the true name followed by the member count, for example "Inputs(4)". Add, Remove
 * and the TrueName setter refresh it through Update, while SetMembers replaces the whole member
 * list when loading. ToXml flattens the tree into sibling Group elements, each naming its ancestor
 * path in a Parent attribute.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using WpfHelper;


namespace DatabaseEditor
{
    public class ParameterGroup : ObservableObject
    {
        private string m_name;
        private string m_trueName;
        /// <summary>
        /// SetMembers swaps in a new collection, so anything holding the previous Members instance
        /// stops seeing changes.
        /// </summary>
        private ObservableCollection<ushort> m_pids;
        private ObservableCollection<ParameterGroup> m_children;
        private ParameterDatabaseWrapper m_parent;

        public ParameterGroup(string name)
        {
            m_trueName = name;
            m_name = name;
            m_pids = new ObservableCollection<ushort>();
            m_children = new ObservableCollection<ParameterGroup>();
        }

        /// <summary>
        /// A child is written after its parent as a separate element, not nested inside it, with
        /// Parent set to its ancestors' true names joined by colons: for root A with child B and
        /// grandchild C, B gets Parent="A" and C gets Parent="A:B". The element text is the true
        /// name, without the count.
        /// </summary>
        public void ToXml(XmlWriter xmlWriter, string parent = null)
        {
            xmlWriter.WriteStartElement("Group");
            xmlWriter.WriteAttributeString("Members", GetMemberString());

            if (!string.IsNullOrWhiteSpace(parent))
            {
                xmlWriter.WriteAttributeString("Parent", parent);
            }
            xmlWriter.WriteValue(m_trueName);
            
            xmlWriter.WriteEndElement();

            foreach (var child in m_children)
            {
                child.ToXml(xmlWriter, string.IsNullOrWhiteSpace(parent) ? m_trueName : parent + ":" + m_trueName);

            }
        }
        /// <summary>
        /// Parses a space-separated list, skipping empty tokens from repeated or trailing spaces
        /// and tokens that are not a ushort: "5 12  x 70000 7 " gives 5, 12 and 7, and Name becomes
        /// name(3). Duplicates are kept here, unlike in Add. Name is assigned to the field, not
        /// through the property setter.
        /// </summary>
        public void SetMembers(string members)
        {
            m_pids = new ObservableCollection<ushort>();
            foreach (var member in members.Split(' '))
            {
                if (!string.IsNullOrEmpty(member))
                {
                    if(ushort.TryParse(member, out ushort result))
                    {
                        m_pids.Add(result);
                    }
                }

            }
            m_name = string.Format("{0}({1})", m_trueName, m_pids.Count);
        }

        public void Update()
        {
            // Goes through the Name setter and SetProperty, unlike the direct field assignment in
            // SetMembers.
            Name = string.Format("{0}({1})", m_trueName, m_pids.Count);
        }

        /// <summary>
        /// Sorts ascending and leaves a trailing space, so {12, 5} becomes "5 12 "; SetMembers
        /// reads this form back because it skips the empty last token.
        /// </summary>
        private string GetMemberString()
        {
            var members = string.Empty;

            if (m_pids.Count == 0)
            {
                return members;
            }

            foreach(var pid in m_pids.OrderBy(pid => pid))
            {
                members += pid.ToString() + " ";
            }
            return members;
        }

        public bool Find(ushort pid)
        {
            return m_pids.Contains(pid);
        }
        public void Remove(ushort pid)
        {
            if (Find(pid))
            {
                m_pids.Remove(pid);
                Update();
            }
        }

        public void Add(ushort pid)
        {
            
            if (!Find(pid))
            {
                m_pids.Add(pid);
                Update();
            }

        }
        public ParameterDatabaseWrapper Parent
        {
            get { return m_parent; }
            // Only children present at assignment receive the new parent, passed down recursively
            // through their own setter; children added to Children afterwards keep their previous
            // Parent.
            set 
            { 
                m_parent = value;
                foreach (var child in m_children)
                {
                    child.Parent = value;
                }
            }
        }

        public string Name
        {
            get { return m_name; }
            set
            {
                SetProperty(ref m_name, value);
            }
        }
        public string TrueName
        {
            get { return m_trueName;}
            // Changing the true name also rebuilds the display Name with the current member count.
            set 
            {
                m_trueName = value;
                Update();
            }
        }
        public ObservableCollection<ushort> Members
        {
            get { return m_pids; }
        }
        public ObservableCollection<ParameterGroup> Children
        {
            get { return m_children; }
        }

    }
}
