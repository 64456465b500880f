/*
 * Holds one parameter database, either the signal database or the configuration database, as
 * observable collections of parameters, groups and, for the signal database, virtual mapping
 * tables. The signal flag picks the root XML element name and decides which exports, resets, PID
 * checks and validations apply. XML export methods write parameters sorted by Pid. The validators
 * return a tuple whose first item is true on failure, and Validate chains them so the first
 * failure wins. Groups added to the collection get their Parent set to this database through a
 * collection-changed handler wired in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Collections.Specialized;
using System.Xml.Serialization;
using System.Text;
using System.ComponentModel.Design;

namespace DatabaseEditor
{
    public class ParameterDatabaseWrapper
    {
        /// <summary>
        /// Parameters in insertion order; every lookup here is a linear scan and every export sorts
        /// by Pid itself.
        /// </summary>
        private ObservableCollection<Parameter> m_parameters;
        /// <summary>
        /// Top-level groups only; nested groups live in each group's Children and are reached only
        /// through RemoveGroup's path walk.
        /// </summary>
        private ObservableCollection<ParameterGroup> m_groups;

        private string m_name;
        /// <summary>
        /// True for the signal database; decides which export, reset and validation branches run.
        /// </summary>
        private bool m_bSignalDb;

        public ObservableCollection<VirtualMappingTable> VirtualMappingTables { get; set; } = new ObservableCollection<VirtualMappingTable>();

        /// <summary>
        /// Creates a parameter database.
        /// </summary>
        /// <param name="name">The database's name</param>
        /// <param name="isSignalDb">Whether the database is the signal database or not</param>
        public ParameterDatabaseWrapper(string name, bool isSignalDb)
        {
            m_name = name;
            m_bSignalDb = isSignalDb;

            m_parameters = new ObservableCollection<Parameter>();
            m_groups = new ObservableCollection<ParameterGroup>();

            // Subscribing here also covers groups added through the public Groups property, not
            // just through AddGroup, so every top-level group gets its Parent.
            m_groups.CollectionChanged += OnGroupCollectionChanged;
        }

        /// <summary>
        /// Converts the database to an Xml representation.
        /// </summary>
        /// <param name="xmlWriter">The xml writer that provides access to the file</param>
        public void ToXml(XmlWriter xmlWriter)
        {
            // Write Parameters
            xmlWriter.WriteStartElement(m_bSignalDb ? "SignalParameters" : "ConfigurationParameters");
            // Parameters are written sorted by Pid, while groups below keep their collection
            // order.
            xmlWriter.WriteStartElement("Parameters");
            // OrderBy sorts a copy of the sequence, so the stored collection order is left
            // unchanged.
            foreach (var param in m_parameters.OrderBy(param => param.Pid))
                param.ToXml(xmlWriter);
            xmlWriter.WriteEndElement();

            // Write Groups
            xmlWriter.WriteStartElement("ParameterGroups");
            foreach (var g in m_groups)
                g.ToXml(xmlWriter, null);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes nothing for the signal database. For configuration it writes only non-custom
        /// parameters whose actual value differs from the default and, when include_custom is set,
        /// full definitions of custom parameters in a sibling CustomParameters element.
        /// </summary>
        public void ExportChangedFromDefaultToXml(XmlWriter xmlWriter, bool include_custom = false)
        {
            if (m_bSignalDb)
                return;
            xmlWriter.WriteStartElement(m_bSignalDb ? "SignalParameters" : "ConfigurationParameters");
            xmlWriter.WriteStartElement("Parameters");
            // Lazy query: it is enumerated again by the custom filter below, so both passes see
            // the same Pid order.
            var exported = m_parameters.OrderBy(param => param.Pid);
            foreach (var param in exported){
                if (!param.IsCustom && param.DefaultValue != param.ActualValue)
                    param.ExportActualValueToXml(xmlWriter);
            }
            xmlWriter.WriteEndElement();
            if (include_custom){
                var custom = exported.Where(p => p.IsCustom);
                // The CustomParameters element is omitted entirely rather than written empty.
                if (custom.Count() > 0){
                    xmlWriter.WriteStartElement("CustomParameters");
                    foreach (var p in custom){
                        p.ToXml(xmlWriter);
                    }
                    xmlWriter.WriteEndElement();
                }
            }
            // Closes the root element opened above, after the optional custom block, so
            // CustomParameters sits beside Parameters.
            xmlWriter.WriteEndElement();
        }

        public void CleanAndReset()
        {
            
            // ToList takes a snapshot first because removing from an ObservableCollection while
            // enumerating it throws.
            foreach (var item in m_parameters.Where(p => p.IsCustom).ToList()){
                m_parameters.Remove(item);
            }
            // Custom parameters are gone for both kinds; the signal database then drops
            // non-default events and mapping tables, while configuration restores default values.
            if (m_bSignalDb){
                foreach(var p in m_parameters){
                    p.RemoveNonDefaultEvents();
                }
                RemoveVirtualMappingTables();
            } else {
                ResetToDefault();
            }
        }

        /// <summary>
        /// Exports events and custom signals to xml.
        /// </summary>
        public void ExportNewEventsAndCustomSignalsToXml(XmlWriter xmlWriter)
        {
            if (!m_bSignalDb)
                return;
            xmlWriter.WriteStartElement(m_bSignalDb ? "SignalParameters" : "ConfigurationParameters");
            xmlWriter.WriteStartElement("Parameters");
            // A custom parameter is written in full; a built-in one is written only through its
            // non-default events, and is skipped when it has none.
            foreach (var param in m_parameters.OrderBy(param => param.Pid))
            {
                if (param.IsCustom)
                    param.ToXml(xmlWriter);
                else if (param.HasNonDefaultEvents())
                    param.ExportNonDefaultEventsToXml(xmlWriter);
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        public void ExportVirtualMappingTablesToXml(XmlWriter xmlWriter)
        {
            if (!m_bSignalDb)
                return;
            // When there are no tables, no VirtualMappingTables element is written at all.
            if (VirtualMappingTables == null || VirtualMappingTables.Count == 0)
                return;
            xmlWriter.WriteStartElement("VirtualMappingTables");
            foreach (var p in VirtualMappingTables)
            {
                p.ToXml(xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }

        public void RemoveVirtualMappingTables()
        {
            if (VirtualMappingTables == null || VirtualMappingTables.Count == 0)
                return;
            VirtualMappingTables.Clear();
        }

        /// <summary>
        /// Loops all parameters and calls Validate() on each one of them.
        /// </summary>
        /// <returns>Whether any parameter is invalid, and the reason</returns>
        protected (bool,string) ValidateParameters()
        {
            foreach(var param in m_parameters)
            {
                // Stops at the first parameter that fails; the message is prefixed with the
                // database kind, for example "SignalParameters, " followed by the parameter's
                // reason.
                if(!param.Validate(out var failureReason))
                    return (true, (m_bSignalDb ? "SignalParameters" : "ConfigurationParameters")+", "+failureReason);
            }

            return (false,null);
        }

        /// <summary>
        /// Checks that there are no duplicated parameter pids in the database.
        /// </summary>
        /// <returns>Whether there is any duplicated parameter pid or not</returns>
        protected (bool,string) ValidateNoDuplicatedPids()
        {
            // The comparer decides Pid equality; a count shrinking after Distinct means at least
            // one Pid repeats, but not which one.
            var distinctParams = m_parameters.Distinct(new DistinctParameterPidComparer()).ToList();

            if (distinctParams.Count != m_parameters.Count)
                return (true, (m_bSignalDb ? "SignalParameters" : "ConfigurationParameters")+": Found two or more parameters with the same PID");
            
            return (false,null);
        }

        /// <summary>
        /// Checks that there are no duplicated parameter names in the database.
        /// </summary>
        /// <returns>Whether there is any duplicated parameter name or not</returns>
        protected (bool,string) ValidateNoDuplicatedNames()
        {
            var distinctParams = m_parameters.Distinct(new DistinctParameterNameComparer()).ToList();

            if (distinctParams.Count != m_parameters.Count)
            {
                // Lists each repeated name once, so three parameters named "X" produce a single "-
                // X" line.
                var duplicatedNames = m_parameters.GroupBy(p => p.Name).Where(g => g.Count() > 1).Select(y => y.Key).ToList();

                var sb = new StringBuilder();
                sb.Append(m_bSignalDb ? "SignalParameters" : "ConfigurationParameters");
                sb.AppendLine(": Found two or more parameters with the same name:");
                foreach(var name in duplicatedNames)
                    sb.AppendLine("- "+name);
                

                return (true, sb.ToString());
            }

            return (false,null);
        }

        /// <summary>
        /// Checks that there are no duplicated parameter mapping in the database.
        /// </summary>
        /// <returns>Whether there is any duplicated mapping or not</returns>
        protected (bool,string) ValidateNoDuplicatedMapping()
        {
            if (!m_bSignalDb)
            {
                // Configuration only; parameters with an empty or whitespace MappedVariable are
                // ignored, so unmapped parameters never count as duplicates.
                var duplicatedMapping = m_parameters.Where(p => !string.IsNullOrWhiteSpace(p.MappedVariable)).GroupBy(p => p.MappedVariable)
                                                   .Where(g => g.Count() > 1)
                                                   .Select(y => y.Key)
                                                   .ToList();

                if (duplicatedMapping.Count() != 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("The following variables are mapped multiple times (parameter PIDs in parenthesis):");
                    foreach (var mapping in duplicatedMapping)
                    {
                        // Each duplicated variable gives one line listing its Pids: variable V on
                        // Pids 3 and 7 becomes "V ( 3, 7, )".
                        var dups = m_parameters.Where(p => p.MappedVariable == mapping);
                        sb.Append(mapping + " (");
                        foreach (var dup in dups)
                        {
                            sb.Append($" {dup.Pid},");
                        }
                        sb.AppendLine(" )");
                    }
                    return (true, sb.ToString());
                }
            }
            return (false, null);
        }

        /// <summary>
        /// Verifies that the database is prepared to be exported to a file.
        /// </summary>
        /// <param name="msg">If there is any problem details are returned here</param>
        public bool Validate(out string msg)
        {
            // The checks run in this order, so a parameter-level failure hides duplicate Pid, name
            // or mapping problems until it is corrected.
            var ret = ValidateParameters();
            if (ret.Item1)
            {
                msg = ret.Item2;
                return false;
            }

            ret = ValidateNoDuplicatedPids();
            if (ret.Item1)
            {
                msg = ret.Item2;
                return false;
            }

            ret = ValidateNoDuplicatedNames();
            if (ret.Item1)
            {
                msg = ret.Item2;
                return false;
            }

            ret = ValidateNoDuplicatedMapping();
            if (ret.Item1)
            {
                msg = ret.Item2;
                return false;
            }
            
            // Success always leaves msg empty, never null.
            msg = string.Empty;
            return true;
        }

        /// <summary>
        /// Checks that the name is not used by any existing parameter.
        /// </summary>
        public bool IsParameterNameAvailable(string name)
        {
            // Exact, case-sensitive comparison against top-level parameters only.
            return !m_parameters.Any(p => p.Name == name);
        }

        /// <summary>
        /// Returns the list of custom parameters.
        /// </summary>
        public List<Parameter> GetCustomParameters()
        {
            var customParams = m_parameters.Where(p => p.IsCustom);
            if (customParams == null)
                return null;
            return customParams.ToList();
        }
        /// <summary>
        /// Without a path of at least two entries the group is removed from the top level.
        /// Otherwise path[0] names a top-level group and each following entry, except the last,
        /// names a child, so for ["A","B","C"] the group is removed from B's children under A. A
        /// missing step stops the walk and nothing is removed.
        /// </summary>
        public void RemoveGroup(ParameterGroup group, List<string> path = null)
        {
            if (path == null || path.Count < 2){
                m_groups.Remove(group);
                return;
            }
            var parentgroup = m_groups.Where(grp => grp.TrueName == path[0]).FirstOrDefault();
            for (int i = 1; i < path.Count - 1 && parentgroup != null; i++)
            {
                parentgroup = parentgroup.Children.Where(grp => grp.TrueName == path[i]).FirstOrDefault();
            }
            if (parentgroup != null)
                parentgroup.Children.Remove(group);
        }
        /// <summary>
        /// Returns false without adding when a top-level group already has the name; nested groups
        /// are not checked.
        /// </summary>
        public bool AddGroup(string name)
        {
            if (HasGroupWithName(name))
                return false;

            var group = new ParameterGroup(name);
            m_groups.Add(group);
            // Update runs after Add, so the collection-changed handler has already set the group's
            // Parent.
            group.Update();
            return true;
        }

        public bool HasGroupWithName(string name)
        {
            return m_groups.Count(group => group.TrueName.Equals(name)) > 0;
        }

        private void OnGroupCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add actions set Parent; removals leave the removed group's Parent unchanged.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var item in e.NewItems)
                {
                    ParameterGroup newGroup = item as ParameterGroup;
                    if (newGroup != null)
                        newGroup.Parent = this;
                }
            }
        }

        #region Properties

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public bool IsSignalDatabase
        {
            get
            {
                return m_bSignalDb;
            }
        }

        public ObservableCollection<Parameter> Parameters
        {
            get
            {
                return m_parameters;
            }
        }

        public ObservableCollection<ParameterGroup> Groups
        {
            get
            {
                return m_groups;
            }
        }
        #endregion

        /// <summary>
        /// Returns a pid that is above any of the existing pids.
        /// Because any parameter removal is not checked for group membership, it is possible that there are unassigned PIDs below the return value.
        /// </summary>
        public ushort GetAvailablePid()
        {
            // Starting from 0 makes an empty database return 1. In the default unchecked context a
            // highest Pid of 65535 would wrap the result to 0.
            ushort maxPid = 0;
            foreach (var param in m_parameters)
            {
                if (param.Pid > maxPid)
                    maxPid = param.Pid;
            }
            ++maxPid;

            return maxPid;
        }
        public bool IsPidAvailable(ushort pid)
        {
            // For the signal database a Pid also counts as taken when any mapping table uses it as
            // a virtual address.
            if (m_parameters.Any(p => p.Pid == pid))
                return false;
            if (m_bSignalDb)
            {
                foreach(var table in VirtualMappingTables)
                {
                    if (table.Parameters.Any(vp => vp.VirtualAddress == pid))
                        return false;
                }
            }
            return true;
        }
        public ushort GetFirstAvailablePidFrom(ushort start)
        {
            var pids = m_parameters.Select(p => (int)p.Pid)
                                   .Where(pid => pid >= start)
                                   .OrderBy(pid => pid);
            // With no Pids at or above start, start itself is free.
            if (pids.Count() == 0)
                return start;
            // Scans from start; Range's second argument is a count, so it is always long enough to
            // contain a gap. Example: start 3 with Pids 4, 5, 6 gives 3, and start 4 gives 7.
            // Virtual addresses are not considered.
            return (ushort)Enumerable.Range(start, pids.First()+pids.Count()+1)
                                     .Except(pids)
                                     .First();
        }

        public void CopyActualValuesToDefault()
        {
            // Values are assigned only where they differ, so unchanged parameters never run their
            // setters.
            foreach (var p in m_parameters){
                if (p.ActualValue != p.DefaultValue)
                    p.DefaultValue = p.ActualValue;
            }
        }

        public void ResetToDefault()
        {
            foreach(var p in m_parameters){
                if (p.ActualValue != p.DefaultValue)
                    p.ActualValue = p.DefaultValue;
            }
        }

        /// <summary>
        /// Returns the first parameter with the Pid, or null when none has it.
        /// </summary>
        public Parameter Find(ushort pid)
        {
            foreach (var p in m_parameters)
            {
                if (p.Pid == pid)
                    return p;
            }
            return null;
        }

        public bool IsParameterMemberOfAnyGroup(ushort pid)
        {
            foreach (var group in m_groups) { 
                // Delegates to each top-level group's own Find and stops at the first group that
                // reports the Pid.
                if (group.Find(pid))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A table is accepted only for the signal database when it has entries, neither address of
        /// any entry is 0, every real address is an existing parameter Pid, and no virtual address
        /// is already used by a registered table.
        /// </summary>
        public bool VerifyMappingTable(VirtualMappingTable table)
        {
            if (!m_bSignalDb || table == null || table.Parameters?.Count == 0)
                return false;
            foreach (var item in table.Parameters){
                if (item.RealAddress == 0 || item.VirtualAddress == 0)
                    return false;
            }
            foreach(var item in table.Parameters){
                if (Find(item.RealAddress) == null)
                    return false;
            }
            // With no registered tables there is nothing to collide with, so the earlier checks
            // decide.
            if (VirtualMappingTables == null)
                return true;
            foreach (var item in table.Parameters)
            {
                foreach (var existing in VirtualMappingTables){
                    if (existing.Parameters.Any(vp => vp.VirtualAddress == item.VirtualAddress))
                        return false;
                }
            }
            return true;
        }
    }
}
