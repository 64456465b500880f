/*
 * Models one device parameter with a PID, name, unit, limits, values, scaling, keywords and
 * bit-indexed events, and converts it to and from XML. Each limit and value is held twice, as a
 * double used for checks and as a display string. Setters rebuild the string through ValStr2Double
 * and ToValueString, so with unit "Hex" the string width follows Max. Validate checks the doubles.
 * ToXml and the export methods write the strings with grouping spaces removed. Events are
 * exported, removed or imported by their default state and bit index. KeywordWrapper and
 * DistinctParameterPidComparer provide value equality for keywords and PID equality for
 * parameters.
 */
using ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using WpfHelper;

namespace DatabaseEditor
{
    public class Parameter : ObservableObject
    {
        #region Member
        protected string m_mappedVariableName;
        protected string m_unit;
        protected string m_comment = string.Empty;
        protected string m_name;
        protected string m_strMin;
        protected string m_strMax;
        protected string m_strActualValue;
        protected string m_strDefaultValue;
        /// <summary>
        /// Defaults to 1 so a parameter whose XML has no Scaling attribute still passes Validate's
        /// nonzero scaling check.
        /// </summary>
        protected double m_scaling = 1f;
        
        protected ObservableCollection<KeywordWrapper> m_lstKeywords;
        protected ObservableCollection<ParameterEvent> m_lstEvents;
        protected ushort m_pid;
        
        protected double m_min;
        protected double m_max;
        protected double m_actualValue;
        protected double m_defaultValue;

        /// <summary>
        /// -1 until VirtualAddress is assigned.
        /// </summary>
        protected int m_virtual_address = -1;

        protected bool m_bReadOnly;
        protected bool m_bCustom;

        /// <summary>
        /// Held weakly. Parent returns null once the wrapper has been collected.
        /// </summary>
        protected WeakReference<ParameterDatabaseWrapper> m_parent;

        #endregion

        public Parameter(string name, ushort pid, WeakReference<ParameterDatabaseWrapper> parent)
        {
            m_name = name;
            m_pid = pid;

            // All doubles start at 0 here, so every display string starts as "0".
            m_strMin = m_min.ToString();
            m_strMax = m_max.ToString();
            m_strActualValue = m_actualValue.ToString();
            m_strDefaultValue = m_defaultValue.ToString();
            
            m_lstKeywords = new ObservableCollection<KeywordWrapper>();
            m_lstEvents = new ObservableCollection<ParameterEvent>();

            m_parent = parent;
        }
        #region Serialization
        public static Parameter FromXml(XmlNode node, WeakReference<ParameterDatabaseWrapper> parent, bool isDefaultDb)
        {
            if (node == null)
            {
                return null;
            }
            Parameter p = new Parameter(XmlHelper.GetAttribute(node, "Name"), 
                XmlHelper.GetAttributeValue<ushort>(node, "PID"), 
                parent);
            // ReadOnly from the XML is honoured only for signal databases. Parent is dereferenced,
            // so the parent's target must still be alive when FromXml runs.
            p.IsReadOnly = p.Parent.IsSignalDatabase && XmlHelper.GetAttributeValueBool(node, "ReadOnly");
            p.m_bCustom = XmlHelper.GetAttributeValueBool(node, "Custom");
            p.Unit = XmlHelper.GetAttribute(node, "Unit");
            // Unit is set before the values, so they are formatted as hex when needed. Max is
            // assigned after Min but before the values, so its width applies to them; the Max
            // setter also reformats Min to that width.
            p.Min = XmlHelper.GetAttribute(node, "Min");
            p.Max = XmlHelper.GetAttribute(node, "Max");
            p.ActualValue = XmlHelper.GetAttribute(node, "ActualValue");
            p.DefaultValue = XmlHelper.GetAttribute(node, "DefaultValue");
            p.Comment = XmlHelper.GetAttribute(node, "Comment");
            // The Scaling attribute defaults to 1 when it is absent.
            p.Scaling = XmlHelper.GetAttributeValue<double>(node, "Scaling", 1f);
            p.MappedVariable = XmlHelper.GetAttribute(node, "MappedVariableName");
            // An empty Keywords attribute leaves the empty list created by the constructor.
            p.SetKeyWords(XmlHelper.GetAttribute(node, "Keywords"));
            XmlNode eventsNode = node.SelectSingleNode("Events");
            if(eventsNode != null)
            {
                foreach(XmlNode chld in eventsNode.SelectNodes("Event"))
                {
                    // Events that ParameterEvent.FromXml returns as null are skipped.
                    ParameterEvent pe = ParameterEvent.FromXml(chld, isDefaultDb);
                    if(pe != null)
                    {
                        p.m_lstEvents.Add(pe);
                    }
                }
            }
            return p;
        }
        public void ToXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Parameter");

            // Null or whitespace-only text fields are written as empty attributes, so every
            // parameter element carries the same basic attributes.
            xmlWriter.WriteAttributeString("MappedVariableName", string.IsNullOrWhiteSpace(m_mappedVariableName) ? string.Empty : m_mappedVariableName);
            xmlWriter.WriteAttributeString("Unit", string.IsNullOrWhiteSpace(m_unit) ? string.Empty : m_unit);
            xmlWriter.WriteAttributeString("Comment", string.IsNullOrWhiteSpace(m_comment) ? string.Empty : m_comment);
            xmlWriter.WriteAttributeString("Keywords", GetKeywordsString());
            xmlWriter.WriteAttributeString("PID", m_pid.ToString());
            // ReadOnly and Custom are written only when true, and ReadOnly only for signal
            // databases, which mirrors how FromXml reads them.
            if (Parent.IsSignalDatabase && m_bReadOnly)
            {
                xmlWriter.WriteAttributeString("ReadOnly", "true");
            }
            if (m_bCustom)
            {
                xmlWriter.WriteAttributeString("Custom", "true");
            }
            // Limits and values are written from their display strings with hex grouping spaces
            // removed. For example, "0x1234 5678" is written as "0x12345678".
            xmlWriter.WriteAttributeString("Min", RemoveGrouping(m_strMin));
            xmlWriter.WriteAttributeString("Max", RemoveGrouping(m_strMax));
            xmlWriter.WriteAttributeString("ActualValue", RemoveGrouping(m_strActualValue));
            xmlWriter.WriteAttributeString("DefaultValue", RemoveGrouping(m_strDefaultValue));
            xmlWriter.WriteAttributeString("Scaling", m_scaling.ToString());
            xmlWriter.WriteAttributeString("Name", m_name);
            // The Events element is omitted entirely when the parameter has no events.
            if (m_lstEvents.Count != 0)
            {
                xmlWriter.WriteStartElement("Events");
                foreach (ParameterEvent e in m_lstEvents)
                {
                    e.ToXml(xmlWriter);
                }
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
        }
        /// <summary>
        /// Writes a minimal element with only PID, Name and ActualValue, in the same ungrouped form
        /// as ToXml.
        /// </summary>
        public void ExportActualValueToXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Parameter");
            xmlWriter.WriteAttributeString("PID", m_pid.ToString());
            xmlWriter.WriteAttributeString("Name", m_name);
            xmlWriter.WriteAttributeString("ActualValue", this.RemoveGrouping(this.m_strActualValue));
            xmlWriter.WriteEndElement();
        }
        /// <summary>
        /// Writes a Parameter element only if at least one event is non-default, and includes only
        /// those events.
        /// </summary>
        public void ExportNonDefaultEventsToXml(XmlWriter xmlWriter)
        {
            if (m_lstEvents == null || m_lstEvents.Count == 0 || !HasNonDefaultEvents())
            {
                return;
            }
            xmlWriter.WriteStartElement("Parameter");
            xmlWriter.WriteAttributeString("PID", m_pid.ToString());
            xmlWriter.WriteAttributeString("Name", m_name);
            xmlWriter.WriteStartElement("Events");
            foreach (ParameterEvent e in m_lstEvents)
            {
                if (!e.IsDefault)
                {
                    e.ToXml(xmlWriter);
                }
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }
        #endregion
        /// <summary>
        /// Removes one non-default event per pass and breaks out of the foreach, because removing
        /// from the collection while enumerating it would throw. The outer loop repeats until none
        /// are left.
        /// </summary>
        public void RemoveNonDefaultEvents()
        {
            while (m_lstEvents != null && m_lstEvents.Count != 0 && HasNonDefaultEvents())
            {
                foreach (ParameterEvent e in m_lstEvents)
                {
                    if (!e.IsDefault)
                    {
                        m_lstEvents.Remove(e);
                        break;
                    }
                }
            }
        }
        public bool HasNonDefaultEvents()
        {
            if (m_lstEvents == null)
            {
                return false;
            }
            foreach (ParameterEvent e in m_lstEvents)
            {
                if (!e.IsDefault)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Copies events from another parameter as non-default. An event whose BitIndex already
        /// exists here is not added, so existing events win. IsDefault is cleared on every source
        /// event, including skipped ones, and added events are the same objects as in p.
        /// </summary>
        public void ImportEvents(Parameter p)
        {
            if (p.ParameterEvents == null || p.ParameterEvents.Count == 0)
            {
                return;
            }
            foreach (ParameterEvent ev in p.ParameterEvents)
            {
                ev.IsDefault = false;
                if (m_lstEvents.Count(e => e.BitIndex == ev.BitIndex) == 0)
                {
                    m_lstEvents.Add(ev);
                }
            }
        }
        #region Validation
        /// <summary>
        /// Returns false with a message for the first failing rule, checked in this order: PID,
        /// name, Min&lt;=Max, value ranges, scaling, comment length and unique event bits. On
        /// success msg is empty.
        /// </summary>
        public bool Validate(out string msg)
        {
            if (m_pid == 0)
            {
                msg = m_name + ": PID is 0";
                return false;
            }
            if (String.IsNullOrWhiteSpace(m_name))
            {
                msg = "Parameter with PID " + m_pid + " has no name";
                return false;
            }
            if (m_min > m_max)
            {
                msg = m_name + ": Min value is greater than max";
                return false;
            }
            // For non-hex units the values must lie in [Min, Max]. A value string that failed to
            // parse became +Infinity and fails here unless Max is also infinite.
            if (m_unit != "Hex")
            {
                if (m_actualValue < m_min || m_actualValue > m_max)
                {
                    msg = m_name + ": Actual value is outside of [Min, Max] range";
                    return false;
                }
                if (m_defaultValue < m_min || m_defaultValue > m_max)
                {
                    msg = m_name + ": Default value is outside of the [Min, Max] range";
                    return false;
                }
            }
            else //Hexa value
            {
                // For hex units, Min and Max act as bit masks. Example: with Min 0x01 and Max
                // 0x0F, actual 0x03 passes (0x03&0x01=0x01, 0x03|0x0F=0x0F), while 0x10 fails
                // because 0x10|0x0F=0x1F.
                long actual = (long)m_actualValue;
                long min = (long)m_min;
                long max = (long)m_max;
                long def = (long)m_defaultValue;
                if ((actual & min) != min)
                {
                    msg = m_name + @": Actual Value - All the bits set in the Min property has to be set in the actual value as well";
                    return false;
                }
                if ((actual | max) != max)
                {
                    msg = m_name + @": Actual Value - Only the bits that are set in the Max property can be set in the actual value";
                    return false;
                }
                if ((def & min) != min)
                {
                    msg = m_name + @": Default Value - All the bits set in the Min property has to be set in the default value as well";
                    return false;
                }
                if ((def | max) != max)
                {
                    msg = m_name + @": Default Value - Only the bits that are set in the Max property can be set in the default value";
                    return false;
                }
            }
            if (m_scaling == 0f)
            {
                msg = m_name + ": Scaling is 0";
                return false;
            }
            
            if(m_comment != null && m_comment.Length > 8000)
            {
                msg = m_name + ": Comment length is greater than 8000 characters";
                return false;
            }
            
            // Counts events per bit index. For example, two events on bit 3 give count 2 and fail
            // with that bit in the message.
            if (m_lstEvents != null && m_lstEvents.Count != 0)
            {
                foreach (ParameterEvent ev in m_lstEvents)
                {
                    int count = m_lstEvents.Count(e => e.BitIndex == ev.BitIndex);
                    if (count != 1)
                    {
                        msg = m_name + string.Format(": Event for bit {0} is defined more than once", ev.BitIndex);
                        return false;
                    }
                }
            }
            msg = String.Empty;
            return true;
        }
        #endregion
        #region Get/Set
        
        /// <summary>
        /// Joins keywords with a trailing ';' after each one, for example "a;b;". SetKeyWords drops
        /// the resulting empty piece when reading it back.
        /// </summary>
        public string GetKeywordsString()
        {
            string keywords = string.Empty;
            if (m_lstKeywords == null || m_lstKeywords.Count == 0)
            {
                return keywords;
            }
            foreach(KeywordWrapper k in m_lstKeywords)
            {
                keywords = keywords + k.Value + ";";
            }
            return keywords;
        }
        public double GetActualValue()
        {
            return m_actualValue;
        }
        public double GetDefaultValue()
        {
            return m_defaultValue;
        }
        /// <summary>
        /// Null or empty input leaves the current list untouched. Otherwise the collection is
        /// replaced by a new instance with blank entries removed, for example "a;;b;" gives [a, b].
        /// Bindings holding the old Keywords instance won't see the change.
        /// </summary>
        public void SetKeyWords(string keywordString)
        {
            
            if (string.IsNullOrEmpty(keywordString))
            {
                return;
            }
            m_lstKeywords = new ObservableCollection<KeywordWrapper>(keywordString.Split(';')
                                                                                 .Where(k => !string.IsNullOrWhiteSpace(k))
                                                                                 .Select(s => new KeywordWrapper(s)));
        }
        #endregion
        public void SetParent(WeakReference<ParameterDatabaseWrapper> parent)
        {
            m_parent = parent;
        }

        #region Properties
        #region Properties Editable In ParameterEditor

        public ushort Pid
        {
            get { return m_pid; }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                SetProperty(ref m_name, value);
            }
        }
        public string Unit
        {
            get
            {
                return m_unit;
            }
            // Switching to or from "Hex" reformats ActualValue and DefaultValue for the new unit
            // and raises PropertyChanged with an empty name, which signals that all properties
            // changed. Min and Max strings are not reformatted here.
            set
            {
                string oldUnit = m_unit;
                m_unit = value;

                if (m_unit == "Hex" || oldUnit == "Hex")
                {
                    m_strActualValue = ToValueString(m_actualValue);
                    m_strDefaultValue = ToValueString(m_defaultValue);
                    OnPropertyChanged(string.Empty);
                }
                else
                {
                    OnPropertyChanged(nameof(Unit));
                }
            }
        }

        public string Min
        {
            get
            {
                return m_strMin;
            }
            // The text is parsed and then rebuilt from the double, so the stored string is always
            // in canonical form. For example, with unit "Hex" and Max 0xFF, "0x5" becomes "0x05".
            set
            {
                m_strMin = value;
                m_min = ValStr2Double(m_strMin);
                m_strMin = ToValueString(m_min);
                OnPropertyChanged(nameof(Min));
            }
        }

        public string Max
        {
            get
            {
                return m_strMax;
            }
            // In hex mode Max decides the display width, so Min, ActualValue and DefaultValue are
            // reformatted too, and all properties are announced. Example: raising Max from 0xFF to
            // 0x1FF turns an actual "0x05" into "0x0005".
            set
            {
                m_strMax = value;
                m_max = ValStr2Double(m_strMax);
                m_strMax = ToValueString(m_max);
                if (m_unit == "Hex")
                {
                    m_strMin = ToValueString(m_min);
                    m_strActualValue = ToValueString(m_actualValue);
                    m_strDefaultValue = ToValueString(m_defaultValue);
                    OnPropertyChanged(string.Empty);
                    return;
                }
                OnPropertyChanged(nameof(Max));
            }
        }

        public string ActualValue
        {
            get
            {
                return m_strActualValue;
            }
            set
            {
                m_strActualValue = value;
                m_actualValue = ValStr2Double(m_strActualValue);
                m_strActualValue = ToValueString(m_actualValue);
                OnPropertyChanged(nameof(ActualValue));
            }
        }

        public string DefaultValue
        {
            get
            {
                return m_strDefaultValue;
            }
            set
            {
                m_strDefaultValue = value;
                m_defaultValue = ValStr2Double(m_strDefaultValue);
                m_strDefaultValue = ToValueString(m_defaultValue);
                OnPropertyChanged(nameof(DefaultValue));
            }
        }

        public double Scaling
        {
            get
            {
                return m_scaling;
            }
            // Unlike the other editable values, Scaling, MappedVariable and Comment raise no
            // change notification.
            set
            {
                m_scaling = value;
            }
        }

        [Browsable(false)]
        public string MappedVariable
        {
            get { return m_mappedVariableName;  }
            set { m_mappedVariableName = value; }
        }

        [Browsable(false)]
        public string Comment
        {
            get { return m_comment; }
            set { m_comment = value; }
        }

        [Browsable(false)]
        public ObservableCollection<KeywordWrapper> Keywords { get { return m_lstKeywords; } }

        [Browsable(false)]
        public ObservableCollection<ParameterEvent> ParameterEvents { get { return m_lstEvents; } }

        /// <summary>
        /// Returns null once the weakly referenced wrapper has been collected. Callers such as
        /// FromXml and ToXml dereference it without a check.
        /// </summary>
        [Browsable(false)]
        public ParameterDatabaseWrapper Parent
        {
            get
            {
                if (m_parent.TryGetTarget(out var parent))
                {
                    return parent;
                }
                return null;
            }
        }

        public bool IsReadOnly
        {
            get { return m_bReadOnly; }
            set { SetProperty(ref m_bReadOnly, value); }
        }
        [Browsable(false)]
        public bool IsCustom
        {
            get
            {
                return m_bCustom;
            }
        }
        [Browsable(false)]
        public int VirtualAddress
        {
            get { return m_virtual_address; }
            set { SetProperty(ref m_virtual_address, value); }
        }
        #endregion
        #region Properties Getter Needed In ParameterDatabase

        /// <summary>
        /// Empty text gives 0. Text starting with "0x" goes through ExceptBlanks and is parsed as
        /// hexadecimal ulong; ulong.Parse throws on invalid hex. Other text that does not parse as
        /// double gives +Infinity, which Validate's range check then rejects.
        /// </summary>
        protected double ValStr2Double(string valStr)
        {
            if (string.IsNullOrEmpty(valStr))
            {
                return 0;
            }
            valStr = valStr.TrimStart(' ');
            if (valStr.StartsWith("0x"))
            {
                valStr = valStr.ExceptBlanks();
                return ulong.Parse(valStr.Substring(2), System.Globalization.NumberStyles.HexNumber);
            }
            double val;
            return double.TryParse(valStr, out val) ? val : double.PositiveInfinity;
        }

        /// <summary>
        /// Only "0x" values go through ExceptBlanks; decimal text is returned with leading spaces
        /// trimmed.
        /// </summary>
        protected string RemoveGrouping(string valStr)
        {
            valStr = valStr.TrimStart(' ');
            if (valStr.StartsWith("0x"))
            {
                valStr = valStr.ExceptBlanks();
            }
            return valStr;
        }

        /// <summary>
        /// Thresholds on Max: 0xFF or below gives 8, up to 0xFFFF gives 16, up to 0xFFFFFFFF gives
        /// 32, and anything above gives 48. For example, Max 0x100 gives 16.
        /// </summary>
        public int GetBitSize()
        {
            //Has to be in sync with ToValueString()
            if (m_max > 0xFFFFFFFF)
            {
                return 48;
            }
            else if (m_max > 0xFFFF)
            {
                return 32;
            }
            else if (m_max > 0xFF)
            {
                return 16;
            }
            else
            {
                return 8;
            }
        }
        public double GetMaxValue()
        {
            return m_max;
        }
        public double GetMinValue()
        {
            return m_min;
        }
        /// <summary>
        /// In hex mode the digit count follows Max, using the same thresholds as GetBitSize. 8-bit
        /// and 16-bit values get no grouping. For 32-bit and 48-bit values a space is inserted
        /// every 4 digits from the right; for example, 0x12345678 with X8 gives "12345678", then
        /// "1234 5678", returned as "0x1234 5678".
        /// </summary>
        protected string ToValueString(double value)
        {
            if (this.Unit == "Hex")
            {
                string st;
                if (m_max > 0xFFFFFFFF)
                {
                    st = ((UInt64)value).ToString("X12");
                }
                else if(m_max > 0xFFFF)
                {
                    st = ((UInt32)value).ToString("X8");
                }
                else if (m_max > 0xFF)
                {
                    st = "0x" + ((UInt16)value).ToString("X4");
                    return st;
                }
                else
                {
                    st = "0x" + ((byte)value).ToString("X2");
                    return st;
                }
                int pos = st.Length;
                          
                // Walks back from the end in steps of 4 and inserts a space before each group
                // except at position 0, so 12 digits give three groups.
                while (pos > 0)
                {
                    pos = pos - 4;
                    if (pos != 0)
                    {
                        st = st.Insert(pos, " ");
                    }
                }
                return "0x" + st;
            }
            else
            {
                return value.ToString();
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Custom can only be switched on here, and ToXml then writes Custom="true".
        /// </summary>
        public void MakeCustom()
        {
            m_bCustom = true;
        }

        public void SetParameterId(ushort pid)
        {
            m_pid = pid;
        }
    }
    public class KeywordWrapper
    {
        public KeywordWrapper()
        {
        }
        /// <summary>
        /// Keywords compare equal by Value only, so operations such as Contains or Remove on the
        /// keyword list match by text.
        /// </summary>
        public override bool Equals(object obj)
        {
            KeywordWrapper wrapperObj = obj as KeywordWrapper;
            if (wrapperObj == null)
            {
                return false;
            }
            return wrapperObj.Value == this.Value;
        }

        public KeywordWrapper(string keyword)
        {
            Value = keyword;
        }
        public string Value { get; set; }
    }
    /// <summary>
    /// Treats parameters as equal when their PIDs match, ignoring all other fields, and hashes by
    /// PID to stay consistent with that.
    /// </summary>
    public class DistinctParameterPidComparer : IEqualityComparer<Parameter>
    {
        public bool Equals(Parameter x, Parameter y)
        {
            return x.Pid == y.Pid;
        }
        public int GetHashCode(Parameter x)
        {
            return x.Pid.GetHashCode();
        }
    }
}
