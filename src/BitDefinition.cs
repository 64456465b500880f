/*
 * One bit of a bit-field value as shown in a list, with its index, display name, checked state and
 * visibility. Changes to Selected are raised as property changes and are also reported through
 * OnValueChanged, so an owner can recompute the whole value.
 */
using System;
using System.Windows;
using WpfHelper;

namespace DatabaseEditor
{
    /// <summary>
    /// Contains the data for a specific bit which is 
    /// bound to the list
    /// </summary>
    public class BitDefinition : ObservableObject
    {
        private bool m_bSelected;
        private string m_name;
        private int m_nBitIndex;

        public BitDefinition()
        {
        }

        public BitDefinition(string name, bool selected, int index)
        {
            m_name = name;
            m_bSelected = selected;
            m_nBitIndex = index;
        }

        public string BitIndex
        {
            get { return m_nBitIndex.ToString(); }
        }

        public bool Selected
        {
            get { return m_bSelected; }
            set
            {
                SetProperty(ref m_bSelected, value);
                // This is invoked after every set, even when the value is unchanged, and passes
                // null event arguments.
                OnValueChanged?.Invoke(this, null);
            }
        }

        public string Name
        {
            get { return m_name; }
            set { SetProperty(ref m_name, value); }
        }

        /// <summary>
        /// Plain auto-property without change notification; it defaults to Visible.
        /// </summary>
        public Visibility Visible { get; set; }

        public EventHandler OnValueChanged;
    }
}
