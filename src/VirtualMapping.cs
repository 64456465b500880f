namespace DatabaseEditor
{
    /// <summary>
    /// One row of a virtual mapping table: a signal parameter (real address = PID) seen at a
    /// virtual address.
    /// </summary>
    public class VirtualMapping
    {
        /// <summary>
        /// The PID of the mapped signal parameter.
        /// </summary>
        public ushort RealAddress { get; set; }

        /// <summary>
        /// The address the parameter is seen at.
        /// </summary>
        public ushort VirtualAddress { get; set; }

        /// <summary>
        /// The parameter with the real address; ParameterDatabase.UpdateMappingTable resolves it.
        /// </summary>
        public Parameter MappedParameter { get; set; }
    }
}
