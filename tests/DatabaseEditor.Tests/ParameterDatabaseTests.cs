/*
 * Exercises ParameterDatabase and ParameterDatabaseWrapper on small databases built in memory with
 * TestData.Add, so no file is read. Each fact builds its own database, so facts share no state.
 * Saving and exporting are checked by parsing the returned string with TestData.Xml and querying
 * it by XPath. The other facts look at validation messages or at the Parameters, Groups and
 * VirtualMappingTables collections directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DatabaseEditor;
using Xunit;
using static DatabaseEditor.Tests.TestData;

namespace DatabaseEditor.Tests
{
    public class ParameterDatabaseTests
    {
        [Fact]
        public void SaveWritesParametersInPidOrderAndNestedGroupsFlatWithTheirParentPath()
        {
            var db = new ParameterDatabase { Name = "Db", Version = "1.0" };
            Add(db.ConfigDatabase, "Speed", 20, actual: "7");
            Add(db.ConfigDatabase, "Torque", 10).Comment = "Nm";
            db.ConfigDatabase.AddGroup("Motor");
            var limits = new ParameterGroup("Limits");
            limits.Add(10);
            db.ConfigDatabase.Groups[0].Children.Add(limits);

            XmlDocument doc = Xml(db.SaveToString());

            XmlNodeList nodes = doc.SelectNodes("/root/ConfigurationParameters/Parameters/Parameter");
            Assert.Equal(new[] { "10", "20" }, nodes.Cast<XmlNode>().Select(n => n.Attributes["PID"].Value));
            // nodes[1] is Speed. Reading it back must restore the name, the PID, the actual value
            // "7" and the Max of "100" that TestData.Add sets by default.
            Parameter back = Parameter.FromXml(nodes[1], new WeakReference<ParameterDatabaseWrapper>(db.ConfigDatabase), true);
            Assert.Equal(("Speed", (ushort)20, "7", "100"), (back.Name, back.Pid, back.ActualValue, back.Max));
            // nodes[0] is Torque, the only parameter given a Comment.
            Assert.Equal("Nm", Parameter.FromXml(nodes[0], new WeakReference<ParameterDatabaseWrapper>(db.ConfigDatabase), true).Comment);

            XmlNodeList groups = doc.SelectNodes("/root/ConfigurationParameters/ParameterGroups/Group");
            Assert.Equal(2, groups.Count);
            Assert.Equal(("Limits", "Motor", "10 "), (groups[1].InnerText, groups[1].Attributes["Parent"].Value, groups[1].Attributes["Members"].Value));
        }

        [Fact]
        public void ExportChangedWritesOnlyChangedConfigValuesCustomParametersWholeAndMappingTables()
        {
            var db = new ParameterDatabase { Name = "Db", Version = "1.0" };
            Add(db.ConfigDatabase, "Changed", 1, actual: "5");
            Add(db.ConfigDatabase, "Unchanged", 2);
            Add(db.ConfigDatabase, "Custom", 3, custom: true);
            var table = new VirtualMappingTable { Name = "T", VirtualStartAddress = 100 };
            table.AddParameter(Add(db.SignalDatabase, "Signal", 4));
            db.SignalDatabase.VirtualMappingTables.Add(table);

            XmlDocument doc = Xml(db.ExportChangedFromDefaultToString());

            // Single fails if Unchanged or Custom is also written under Parameters.
            XmlNode changed = doc.SelectSingleNode("/root/ConfigurationParameters/Parameters").ChildNodes.Cast<XmlNode>().Single();
            Assert.Equal(("1", "5", null), (changed.Attributes["PID"].Value, changed.Attributes["ActualValue"].Value, changed.Attributes["Min"]));
            XmlNode custom = doc.SelectSingleNode("/root/ConfigurationParameters/CustomParameters/Parameter");
            Assert.Equal(("3", "true", "100"), (custom.Attributes["PID"].Value, custom.Attributes["Custom"].Value, custom.Attributes["Max"].Value));
            XmlNode mapping = doc.SelectSingleNode("/root/VirtualMappingTables/VirtualMappingTable[@Name='T']/Mapping");
            Assert.Equal(("4", "100"), (mapping.Attributes["RealAddress"].Value, mapping.Attributes["VirtualAddress"].Value));
        }

        [Fact]
        public void ExportToPythonMakesIdentifiersOfNamedParameters()
        {
            var db = new ParameterDatabase();
            Add(db.ConfigDatabase, "max temp-1", 5);
            Add(db.ConfigDatabase, " ", 6);
            Add(db.SignalDatabase, "2nd.value", 7);

            // RemoveEmptyEntries drops blank lines, so only headers and assignments are compared.
            string[] lines = db.ExportToPython().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

            Assert.Equal(new[] { "# Configuration Parameters", "MAX_TEMP_1_PID = 5", "# Signal Parameters", "P2ND_VALUE_PID = 7" }, lines);
        }

        [Fact]
        public void ValidateReportsTheFirstFaultOfEachKind()
        {
            // Starts each case from a database with one valid parameter, Ok with PID 1. It then
            // applies one fault, requires validation to fail and returns the message.
            string Validate(Action<ParameterDatabase> fill)
            {
                var db = new ParameterDatabase();
                Add(db.ConfigDatabase, "Ok", 1);
                fill(db);
                Assert.False(db.Validate(out string msg));
                return msg;
            }

            // Max defaults to 100, so 101 is out of range. The message gives the section name, the
            // parameter name and the reason.
            Assert.Equal("ConfigurationParameters, Bad: Actual value is outside of [Min, Max] range",
                Validate(db => Add(db.ConfigDatabase, "Bad", 2, actual: "101")));
            // Other reuses Ok's PID 1.
            Assert.Contains("same PID", Validate(db => Add(db.ConfigDatabase, "Other", 1)));
            // A second Ok with a free PID gives a duplicate-name message containing "- Ok".
            Assert.Contains("- Ok", Validate(db => Add(db.ConfigDatabase, "Ok", 2)));
            // Two parameters mapped to variable x are listed as the variable followed by their
            // PIDs, each PID with a trailing comma.
            Assert.Contains("x ( 1, 2, )", Validate(db =>
            {
                db.ConfigDatabase.Parameters[0].MappedVariable = "x";
                Add(db.ConfigDatabase, "Second", 2).MappedVariable = "x";
            }));
            // The same range fault in the signal database is reported under SignalParameters.
            Assert.StartsWith("SignalParameters", Validate(db => Add(db.SignalDatabase, "Bad", 2, actual: "-1")));

            // The same name, PID and mapped variable in both databases is not a fault, so these
            // duplicates are checked per database. Success leaves the message empty.
            var valid = new ParameterDatabase();
            Add(valid.ConfigDatabase, "A", 1).MappedVariable = "x";
            Add(valid.SignalDatabase, "A", 1).MappedVariable = "x";
            Assert.True(valid.Validate(out string none));
            Assert.Equal(string.Empty, none);
        }

        [Fact]
        public void DeleteParametersKeepsBuiltInOnesInBasicModeAndDropsGroupsAndMappingsInAdvanced()
        {
            var db = new ParameterDatabase();
            Parameter builtIn = Add(db.SignalDatabase, "BuiltIn", 1);
            Parameter custom = Add(db.SignalDatabase, "Custom", 2, custom: true);
            db.SignalDatabase.AddGroup("G");
            ParameterGroup group = db.SignalDatabase.Groups[0];
            group.Add(1);
            group.Add(2);
            var table = new VirtualMappingTable { VirtualStartAddress = 100 };
            table.AddParameter(builtIn);
            table.AddParameter(custom);
            db.SignalDatabase.VirtualMappingTables.Add(table);

            db.DeleteParameters(new List<object> { builtIn, custom, "not a parameter" }, UserMode.Basic);

            Assert.Equal(new[] { builtIn }, db.SignalDatabase.Parameters);
            Assert.Equal(new ushort[] { 1, 2 }, group.Members);
            Assert.Equal(new ushort[] { 1 }, table.Parameters.Select(m => m.RealAddress));

            db.DeleteParameters(new List<Parameter> { builtIn }, UserMode.Advanced);

            Assert.Empty(db.SignalDatabase.Parameters);
            Assert.Equal(new ushort[] { 2 }, group.Members);
            Assert.Empty(table.Parameters);
        }

        [Fact]
        public void ResetMakeActualDefaultAndClean()
        {
            var db = new ParameterDatabase();
            Parameter a = Add(db.ConfigDatabase, "A", 1, actual: "5", def: "1");
            Parameter b = Add(db.ConfigDatabase, "B", 2, actual: "6", def: "2");

            db.ConfigDatabase.ResetToDefault();
            Assert.Equal(("1", "1"), (a.ActualValue, a.DefaultValue));

            a.ActualValue = "9";
            db.ConfigDatabase.CopyActualValuesToDefault();
            Assert.Equal(("9", "9"), (a.ActualValue, a.DefaultValue));

            b.ActualValue = "3";
            Add(db.ConfigDatabase, "Custom", 3, custom: true);
            Parameter signal = Add(db.SignalDatabase, "Signal", 4, actual: "8");
            Add(db.SignalDatabase, "CustomSignal", 5, custom: true);
            db.SignalDatabase.VirtualMappingTables.Add(new VirtualMappingTable());

            db.CleanAndReset();

            Assert.Equal(new[] { a, b }, db.ConfigDatabase.Parameters);
            Assert.Equal("2", b.ActualValue);
            Assert.Equal(new[] { signal }, db.SignalDatabase.Parameters);
            Assert.Equal("8", signal.ActualValue);
            Assert.Empty(db.SignalDatabase.VirtualMappingTables);
        }

        [Fact]
        public void GroupsAreAddedOnceByNameAndRemovedByTheirPath()
        {
            var db = new ParameterDatabaseWrapper("Config", false);
            Assert.True(db.AddGroup("Motor"));
            Assert.False(db.AddGroup("Motor"));
            ParameterGroup motor = db.Groups.Single();
            Assert.Equal((db, "Motor(0)"), (motor.Parent, motor.Name));
            var limits = new ParameterGroup("Limits");
            var speed = new ParameterGroup("Speed");
            motor.Children.Add(limits);
            limits.Children.Add(speed);

            // RemoveGroup takes the names from the top group down to the target. The path through
            // Other does not match the tree, so nothing is removed.
            db.RemoveGroup(speed, new List<string> { "Motor", "Other", "Speed" });
            Assert.Single(limits.Children);

            db.RemoveGroup(speed, new List<string> { "Motor", "Limits", "Speed" });
            Assert.Empty(limits.Children);

            // A one-name path removes a top-level group.
            db.RemoveGroup(motor, new List<string> { "Motor" });
            Assert.Empty(db.Groups);
        }

        [Fact]
        public void NextFreePidSkipsUsedPidsAndVirtualAddresses()
        {
            var db = new ParameterDatabaseWrapper("Signals", true);
            Assert.Equal(1, db.GetAvailablePid());
            foreach (ushort pid in new ushort[] { 1, 2, 7, 4, 5, 6 })
            {
                Add(db, "P" + pid, pid);
            }

            Assert.Equal(8, db.GetAvailablePid());
            Assert.Equal(3, db.GetFirstAvailablePidFrom(1));
            Assert.Equal(3, db.GetFirstAvailablePidFrom(3));
            Assert.Equal(8, db.GetFirstAvailablePidFrom(4));
            Assert.Equal(9, db.GetFirstAvailablePidFrom(9));

            // An empty table puts its first parameter at its start address. So virtual address 3
            // becomes taken even though no parameter has PID 3. 7 is a parameter PID, and 8 is
            // free.
            var table = new VirtualMappingTable { VirtualStartAddress = 3 };
            table.AddParameter(db.Parameters[0]);
            db.VirtualMappingTables.Add(table);
            Assert.False(db.IsPidAvailable(3));
            Assert.False(db.IsPidAvailable(7));
            Assert.True(db.IsPidAvailable(8));
        }
    }
}
