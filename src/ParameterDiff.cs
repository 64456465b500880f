/*
 * Models one row of a parameter comparison, pairing the current value held in ActualValue with a
 * proposed NewValue and a Selected flag that starts true. NewValue is normalized through the base
 * class's numeric conversion. Scaling and DefaultValue are hidden from property browsing.
 */
namespace DatabaseEditor
{
    public class ParameterDiff : Parameter
    {
        public ParameterDiff(string name, ushort pid):
            base(name, pid, null)
        {
        }

        /// <summary>
        /// The base receives null as its third argument. The unit goes straight into the base
        /// field, while Min, Max and ActualValue go through their setters.
        /// </summary>
        public ParameterDiff(ushort pid, string name, string unit, string newValue, string currentValue, string min, string max):
            base(name, pid, null)
        {
            this.m_unit = unit;
            this.Min = min;
            this.Max = max;
            this.ActualValue = currentValue;
            this.NewValue = newValue;
        }

        private double m_newValue;
        private string m_strNewValue;
        private bool m_bSelected = true;

        public string NewValue
        {
            get
            {
                return m_strNewValue;
            }
            set
            {
                m_strNewValue = value;
                // Round-trips the text through a double and back, so the stored string is the
                // formatted number, not the raw input.
                m_newValue = ValStr2Double(m_strNewValue);
                m_strNewValue = ToValueString(m_newValue);
                OnPropertyChanged("NewValue");
            }
        }
        public bool Selected {
            get
            {
                return m_bSelected;
            }
            set
            {
                m_bSelected = value;
                OnPropertyChanged("Selected");
            }
        }
        /// <summary>
        /// Redeclaring with new lets Browsable(false) apply here while still reading and writing
        /// the base Scaling.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public new double Scaling {
            get {
                return base.Scaling;
            }
            set {
                base.Scaling = value;
            }
        }
        [System.ComponentModel.Browsable(false)]
        public new string DefaultValue
        {
            get
            {
                return base.DefaultValue;
            }
            set
            {
                base.DefaultValue = value;
            }
        }
    }
}
