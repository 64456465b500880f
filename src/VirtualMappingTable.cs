using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;

namespace DatabaseEditor
{
    /// <summary>
    /// Maps signal parameters to a run of virtual addresses that starts at VirtualStartAddress.
    /// </summary>
    public class VirtualMappingTable
    {
        /// <summary>
        /// The table's name, shown in the mapping tree.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The virtual address of the first parameter added to an empty table.
        /// </summary>
        public ushort VirtualStartAddress { get; set; }

        /// <summary>
        /// True for a table read from a change file rather than from the default database.
        /// </summary>
        public bool IsCustom { get; set; }

        /// <summary>
        /// The mappings, in the order of their virtual addresses.
        /// </summary>
        public ObservableCollection<VirtualMapping> Parameters { get; } = new ObservableCollection<VirtualMapping>();

        /// <summary>
        /// Reads a VirtualMappingTable element and its Mapping children; null for a null node.
        /// The mapped parameters stay null until ParameterDatabase.UpdateMappingTable.
        /// </summary>
        public static VirtualMappingTable FromXml(XmlNode node, bool isCustom)
        {
            if (node == null)
            {
                return null;
            }

            VirtualMappingTable table = new VirtualMappingTable
            {
                Name = XmlHelper.GetAttribute(node, "Name"),
                VirtualStartAddress = XmlHelper.GetAttributeValue<ushort>(node, "VirtualStartAddress"),
                IsCustom = isCustom
            };
            foreach (XmlNode mappingNode in node.SelectNodes("Mapping"))
            {
                table.Parameters.Add(new VirtualMapping
                {
                    RealAddress = XmlHelper.GetAttributeValue<ushort>(mappingNode, "RealAddress"),
                    VirtualAddress = XmlHelper.GetAttributeValue<ushort>(mappingNode, "VirtualAddress")
                });
            }
            return table;
        }

        /// <summary>
        /// Writes the table in the form that FromXml reads.
        /// </summary>
        public void ToXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("VirtualMappingTable");
            xmlWriter.WriteAttributeString("Name", Name ?? string.Empty);
            xmlWriter.WriteAttributeString("VirtualStartAddress", VirtualStartAddress.ToString());
            foreach (VirtualMapping mapping in Parameters)
            {
                xmlWriter.WriteStartElement("Mapping");
                xmlWriter.WriteAttributeString("RealAddress", mapping.RealAddress.ToString());
                xmlWriter.WriteAttributeString("VirtualAddress", mapping.VirtualAddress.ToString());
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Appends the parameter at the next virtual address: VirtualStartAddress in an empty
        /// table, else one past the highest address in it.
        /// </summary>
        public void AddParameter(Parameter p)
        {
            ushort address = Parameters.Count == 0 ? VirtualStartAddress : (ushort)(Parameters.Max(m => m.VirtualAddress) + 1);
            Parameters.Add(new VirtualMapping { RealAddress = p.Pid, VirtualAddress = address, MappedParameter = p });
        }

        /// <summary>
        /// Moves the mapping one place up and swaps virtual addresses with the mapping it passes;
        /// nothing for the first one.
        /// </summary>
        public void MoveUp(VirtualMapping m)
        {
            Swap(m, -1);
        }

        /// <summary>
        /// Moves the mapping one place down and swaps virtual addresses with the mapping it
        /// passes; nothing for the last one.
        /// </summary>
        public void MoveDown(VirtualMapping m)
        {
            Swap(m, 1);
        }

        private void Swap(VirtualMapping mapping, int step)
        {
            int index = Parameters.IndexOf(mapping);
            int neighbourIndex = index + step;
            if (index < 0 || neighbourIndex < 0 || neighbourIndex >= Parameters.Count)
            {
                return;
            }

            VirtualMapping neighbour = Parameters[neighbourIndex];
            ushort address = mapping.VirtualAddress;
            mapping.VirtualAddress = neighbour.VirtualAddress;
            neighbour.VirtualAddress = address;
            Parameters.Move(index, neighbourIndex);
        }
    }
}
