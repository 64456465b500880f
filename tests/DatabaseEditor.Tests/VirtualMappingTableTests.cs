/*
 * Checks VirtualMappingTable: the XML round trip, address choice when adding a parameter,
 * reordering with MoveUp and MoveDown, and resolving mappings against a database. It also checks
 * the conditions under which a wrapper accepts a table. Tables are built directly with the Table
 * helper, so their entries need not obey any address rule.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DatabaseEditor;
using Xunit;
using static DatabaseEditor.Tests.TestData;

namespace DatabaseEditor.Tests
{
    public class VirtualMappingTableTests
    {
        private static VirtualMappingTable Table(ushort start, params ushort[] virtualAddresses)
        {
            var table = new VirtualMappingTable { Name = "T", VirtualStartAddress = start };
            ushort pid = 1;
            foreach (ushort address in virtualAddresses)
            {
                table.Parameters.Add(new VirtualMapping { RealAddress = pid++, VirtualAddress = address });
            }
            return table;
        }

        [Fact]
        public void TableWrittenByToXmlReadsBack()
        {
            var text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                Table(100, 100, 105).ToXml(writer);
            }

            // The second FromXml argument must set IsCustom, and a null node gives null.
            VirtualMappingTable back = VirtualMappingTable.FromXml(Xml(text.ToString()).DocumentElement, true);

            Assert.Equal(("T", (ushort)100, true), (back.Name, back.VirtualStartAddress, back.IsCustom));
            Assert.Equal(new[] { (1, 100), (2, 105) }, back.Parameters.Select(m => ((int)m.RealAddress, (int)m.VirtualAddress)));
            Assert.Null(VirtualMappingTable.FromXml(null, false));
        }

        [Fact]
        public void AddParameterTakesTheStartOrOnePastTheHighestAddress()
        {
            var db = new ParameterDatabaseWrapper("Signals", true);
            Parameter p = Add(db, "P", 9);
            VirtualMappingTable empty = Table(100);
            // An empty table starts at its VirtualStartAddress, 100. With 100, 105 and 101 in use,
            // the new entry gets 106, one past the highest, and the gap at 102 stays unused.
            VirtualMappingTable gap = Table(100, 100, 105, 101);

            empty.AddParameter(p);
            gap.AddParameter(p);

            Assert.Equal((9, 100, p), (empty.Parameters[0].RealAddress, empty.Parameters[0].VirtualAddress, empty.Parameters[0].MappedParameter));
            Assert.Equal(106, gap.Parameters.Last().VirtualAddress);
        }

        [Fact]
        public void MovesSwapAddressesWithTheNeighbourAndStopAtTheEnds()
        {
            VirtualMappingTable table = Table(100, 100, 101, 102);
            VirtualMapping first = table.Parameters[0];
            VirtualMapping middle = table.Parameters[1];
            VirtualMapping last = table.Parameters[2];

            // Moving the first entry up or the last one down changes nothing. Moving an entry
            // swaps its place with its neighbour while the addresses stay 100, 101, 102 in list
            // order, so the two entries exchange virtual addresses.
            table.MoveUp(first);
            table.MoveDown(last);
            Assert.Equal(new[] { first, middle, last }, table.Parameters);

            table.MoveUp(middle);
            Assert.Equal(new[] { middle, first, last }, table.Parameters);
            Assert.Equal(new[] { 100, 101, 102 }, table.Parameters.Select(m => (int)m.VirtualAddress));

            table.MoveDown(middle);
            Assert.Equal(new[] { first, middle, last }, table.Parameters);
            Assert.Equal(new[] { 100, 101, 102 }, table.Parameters.Select(m => (int)m.VirtualAddress));
        }

        [Fact]
        public void UpdateMappingTableResolvesKnownPidsAndDropsUnknownOnes()
        {
            var db = new ParameterDatabaseWrapper("Signals", true);
            Parameter known = Add(db, "Known", 1);
            VirtualMappingTable table = Table(100, 100, 101);

            // The table maps PIDs 1 and 2, but the database holds only PID 1. Entry 1 is linked to
            // that parameter and entry 2 is dropped.
            ParameterDatabase.UpdateMappingTable(table, db);

            Assert.Same(known, table.Parameters.Single().MappedParameter);
        }

        [Fact]
        public void VerifyMappingTableRefusesWhatCannotBeMapped()
        {
            var signals = new ParameterDatabaseWrapper("Signals", true);
            Add(signals, "A", 1);
            Add(signals, "B", 2);
            signals.VirtualMappingTables.Add(Table(200, 200));

            // Accepted: PIDs 1 and 2, both known, at free addresses. Refused: a wrapper built with
            // false, a null or empty table, and virtual address 0. Also refused: real address 3,
            // which no parameter has, and address 200, already used by the database's existing
            // table.
            Assert.True(signals.VerifyMappingTable(Table(100, 100, 101)));
            Assert.False(new ParameterDatabaseWrapper("Config", false).VerifyMappingTable(Table(100, 100)));
            Assert.False(signals.VerifyMappingTable(null));
            Assert.False(signals.VerifyMappingTable(Table(100)));
            Assert.False(signals.VerifyMappingTable(Table(100, 100, 0)));
            Assert.False(signals.VerifyMappingTable(Table(100, 100, 101, 102)));
            Assert.False(signals.VerifyMappingTable(Table(100, 200)));
        }
    }
}
