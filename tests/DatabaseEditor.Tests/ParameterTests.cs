/*
 * Checks Parameter and ParameterDiff with the Hex unit. There, Min and Max act as bit masks, and
 * Max also sets how many hex digits a value is shown with.
 */
using System;
using DatabaseEditor;
using Xunit;
using static DatabaseEditor.Tests.TestData;

namespace DatabaseEditor.Tests
{
    public class ParameterTests
    {
        [Fact]
        public void HexValuesMustHoldTheMinBitsAndOnlyTheMaxBits()
        {
            Parameter p = Add(new ParameterDatabaseWrapper("Config", false), "Flags", 1, max: "0x0F");
            p.Unit = "Hex";
            p.Min = "0x01";
            p.DefaultValue = "0x01";

            // Every bit of Min 0x01 must be set, and only bits of Max 0x0F may be set. So 0x03
            // passes, 0x02 lacks bit 0, and 0x13 has bit 4 outside Max. Default 0x11 fails the
            // same way.
            p.ActualValue = "0x03";
            Assert.True(p.Validate(out _));
            p.ActualValue = "0x02";
            Assert.False(p.Validate(out string missing));
            Assert.Contains("Actual Value - All the bits set in the Min", missing);
            p.ActualValue = "0x13";
            Assert.False(p.Validate(out string outside));
            Assert.Contains("Actual Value - Only the bits that are set in the Max", outside);
            p.ActualValue = "0x03";
            p.DefaultValue = "0x11";
            Assert.False(p.Validate(out string def));
            Assert.Contains("Default Value - Only the bits", def);
        }

        [Fact]
        public void MaxSetsTheHexDisplayWidth()
        {
            var db = new ParameterDatabaseWrapper("Config", false);
            // Decimal "18" shows as "0x12" once the unit is Hex. A wider Max widens the value:
            // 0x1FF gives four digits, 0x1FFFF eight and 0x1FFFFFFFF twelve, in space-separated
            // groups of four, with a bit size of 48.
            Parameter p = Add(db, "Flags", 1, actual: "18");
            p.Unit = "Hex";
            Assert.Equal("0x12", p.ActualValue);
            Parameter loaded = Parameter.FromXml(Xml("<Parameter Unit=\"Hex\" Min=\"0x0100\" Max=\"0xFFFF\"/>").DocumentElement, new WeakReference<ParameterDatabaseWrapper>(db), true);
            Assert.Equal("0x0100", loaded.Min);

            p.Max = "0x1FF";
            Assert.Equal("0x0012", p.ActualValue);
            p.Max = "0x1FFFF";
            Assert.Equal("0x0000 0012", p.ActualValue);
            p.Max = "0x1FFFFFFFF";
            Assert.Equal("0x0000 0000 0012", p.ActualValue);
            Assert.Equal(48, p.GetBitSize());
        }

        [Fact]
        public void ImportedNewValueIsWrittenInTheParametersUnit()
        {
            // The new value 255 is shown in Hex at the width of Max 0xFFFF, as 0x00FF, and the
            // diff starts selected.
            var diff = new ParameterDiff(5, "Flags", "Hex", "255", "0x0001", "0", "0xFFFF");

            Assert.Equal(("0x00FF", "0x0001", true), (diff.NewValue, diff.ActualValue, diff.Selected));
        }
    }
}
