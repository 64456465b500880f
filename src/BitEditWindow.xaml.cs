using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;


namespace DatabaseEditor
{
    /// <summary>
    /// Interaction logic for BitEditWindow.xaml
    /// </summary>
    public partial class BitEditWindow : Window, INotifyPropertyChanged
    {
        #region Constructor

        public BitEditWindow(string name)
        {
            InitializeComponent();
            this.Title = "Bit Editor [" + name + "]";
            this.DataContext = this;
            m_bitList = new ObservableCollection<BitDefinition>();
        }

        #endregion

        #region Methods

        public void SetValue(double val, string comment, int numBits, ulong allowedMask = ulong.MaxValue)
        {
            m_bitList.Clear();

            Dictionary<int, string> bitEntries = new Dictionary<int, string>();

            var pattern = @"Bit\s+(\d+)\s*:[ \t]*(.*)$";
            // Converting CRLF to LF keeps each captured name free of a trailing carriage return,
            // because '.' matches '\r' while '$' in multiline mode stops only before '\n'.
            var s = comment.Replace("\r\n", "\n");
            foreach (Match match in Regex.Matches(s, pattern, RegexOptions.Multiline))
            {
                if (int.TryParse(match.Groups[1].ToString(), out int i))
                {
                    // A later line for the same bit number replaces an earlier one.
                    bitEntries[i] = match.Groups[2].ToString();
                }
            }

            for (int i = 0; i < numBits; ++i)
            {
                // A bit without a line, or with a blank name, is labelled "Bit i".
                if (!bitEntries.TryGetValue(i, out string name) || string.IsNullOrWhiteSpace(name))
                    name = "Bit " + i.ToString();

                bool bSelected = (((ulong)val >> i) & 1uL) != 0uL;
                
                var bitDef = new BitDefinition(name, bSelected, i);
                // A clear bit is hidden when allowedMask has no set bit at position i or above.
                // For allowedMask 0x0F, clear bits 4 and higher collapse while bits 0 to 3 stay
                // visible. Set bits are always shown.
                if (!bSelected && ((allowedMask >> i) == 0uL))
                    bitDef.Visible = Visibility.Collapsed;

                // Each bit reports its changes back, so CurrentValue follows every toggle.
                bitDef.OnValueChanged += OnValueChanged;

                m_bitList.Add(bitDef);
            }

            NotifyPropertyChanged(nameof(BitList));

            var strPrefix = "0x";
            // The original value is rebuilt from the bit list, so bits of val at or above numBits
            // are dropped. With numBits 8 and val 261 (0x105), it becomes "0x0005".
            uint v = (uint)ToDouble();
            OriginalValue = FormatHexValue(strPrefix + v.ToString(numBits > 16 ? "X8" : "X4"));
            CurrentValue = OriginalValue;
            // Stored for OnValueChanged, which applies the same X8/X4 width rule.
            m_nBits = numBits;
        }

        /// <summary>
        /// Convert the bits to a value
        /// </summary>
        public double ToDouble()
        {
            if (m_bitList == null)
                return 0d;

            ulong val = 0uL;

            int i = 0;
            foreach (var l in m_bitList)
            {
                // A bit's position in the list, not its BitIndex, decides which bit of the result
                // it sets.
                val |= (ulong)(l.Selected ? (1L << i) : 0L);
                ++i;
            }

            return val;
        }

        /// <summary>
        /// Writes the hex value in a more readable format using delimiters
        /// </summary>
        private string FormatHexValue(string str)
        {
            StringBuilder builder = new StringBuilder();

            // "0x" and the first four digits stay together, and a space comes before each further
            // group of four, so "0x0000FFFF" becomes "0x0000 FFFF".
            builder.Append(str.Substring(0, Math.Min(6, str.Length)));

            for (int i = 6; i < str.Length; i += 4)
            {
                builder.Append(' ');
                builder.Append(str.Substring(i, Math.Min(4, str.Length - i)));
            }

            return builder.ToString();
        }
        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        private ObservableCollection<BitDefinition> m_bitList;
        public ObservableCollection<BitDefinition> BitList
        {
            get
            {
                return m_bitList;
            }

            set
            {
                m_bitList = value;
                // An empty name tells WPF that all properties changed.
                NotifyPropertyChanged(string.Empty);
            }
        }

        public string OriginalValue
        {
            get { return m_strOriginalValue; }
            private set
            {
                m_strOriginalValue = value;
                NotifyPropertyChanged(nameof(OriginalValue));
            }
        }

        public string CurrentValue
        {
            get { return m_strCurrentValue; }
            private set
            {
                m_strCurrentValue = value;
                NotifyPropertyChanged(nameof(CurrentValue));
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// This runs for every bit toggle, including each one made by Select All or Select None.
        /// </summary>
        private void OnValueChanged(object sender, EventArgs e)
        {
            var strPrefix = "0x";
            uint v = (uint)ToDouble();
            CurrentValue = FormatHexValue(strPrefix + v.ToString(m_nBits > 16 ? "X8" : "X4"));
        }
        #endregion

        #region Methods

        void NotifyPropertyChanged(string propertyName = "")
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region private fields

        private string m_strOriginalValue, m_strCurrentValue;
        private int m_nBits;
        #endregion

        private void OnSelectAll(object sender, RoutedEventArgs e)
        {
            if (m_bitList == null)
                return;

            // Each setter raises OnValueChanged, so CurrentValue is recomputed once per bit.
            foreach (var bit in m_bitList)
                bit.Selected = true;
        }

        private void OnSelectNone(object sender, RoutedEventArgs e)
        {
            if (m_bitList == null)
                return;

            foreach (var bit in m_bitList)
                bit.Selected = false;

        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();

        }
    }
}
