namespace DatabaseEditor.Entities
{
    /// <summary>
    /// Indexes of the columns of the printed parameter table.
    /// </summary>
    public enum Column
    {
        Pid = 0,
        Name = 1
    }
}
