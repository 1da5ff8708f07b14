/*
 * These tests feed hand-written switch output to the parsers in
 * RuckusSwitchManagementDriver.Commands and check what each keeps, drops or rejects, with no SSH
 * session involved. The sample lines cover a missing capacity line, a non-numeric power column,
 * header and data rows of the interface table, show vlan split over continuation lines and
 * modules, and state words the enums do not know.
 */
using RuckusSwitchManagementDriver.Commands;

namespace RuckusSwitchManagementDriver.Tests;

public class InlinePowerResponseTests
{
    [Fact]
    public void FromString_NeedsTheCapacityLine()
    {
        // Without the "Power Capacity" line, FromString gives null rather than throwing, even
        // though the port row itself is well formed.
        Assert.Null(InlinePowerResponse.FromString("1/1/1        On           On           27515     28225     A          3         0.44-1.44W 2             PowerGood\r\n"));
    }

    [Fact]
    public void FromString_DropsARowWithANonNumericPowerColumn()
    {
        var response = InlinePowerResponse.FromString(
            "Power Capacity:     Total is 370000 mWatts. Current Free is 340000 mWatts.\r\n\r\n" +
            "1/1/1        On           On           27515     28225     A          3         0.44-1.44W 2             PowerGood\r\n" +
            "1/1/2        On           On           n/a       28225     A          3         0.44-1.44W 2             PowerGood\r\n");

        // Capacity and Free come from the two numbers of the capacity line, 370000 and 340000.
        Assert.NotNull(response);
        Assert.Equal(370000, response.Capacity);
        Assert.Equal(340000, response.Free);
        // Row 1/1/2 has "n/a" in the consumed column, so it is dropped and only 1/1/1 remains.
        var port = Assert.Single(response.Ports);
        Assert.Equal(new PortId(1, 1, 1), port.PortId);
        // From that row, 28225 is read as allocated, the 2 after the range as priority, and the
        // last word as fault status.
        Assert.Equal((28225, 2, "PowerGood"), (port.PowerAllocated, port.Priority, port.FaultStatus));
    }
}

public class PortLinkStateTests
{
    [Fact]
    public void FromString_ReadsStateAndTagColumn()
    {
        var disabled = PortLinkState.FromString("1/1/2    Disable None    None None  None  No  1    0   cc4e.2400.0102");
        var up = PortLinkState.FromString("1/1/7    Up      Forward Full 1G    None  Yes 1    0   cc4e.2400.0107");
        var down = PortLinkState.FromString("1/2/4    Down    None    None None  None  No  None 0   cc4e.2400.0204");

        Assert.Equal((new PortId(1, 1, 2), PortState.Disable, false), (disabled.PortId, disabled.PortState, disabled.IsTagged));
        // A "Yes" in the Tag column sets IsTagged.
        Assert.Equal((PortState.Up, true), (up.PortState, up.IsTagged));
        // The Pvid column reading "None" on 1/2/4 must not stop the row from parsing.
        Assert.Equal((new PortId(1, 2, 4), PortState.Down), (down.PortId, down.PortState));
    }

    [Fact]
    public void FromString_RejectsAHeaderLine()
    {
        // A header row throws FormatException, so a caller has to leave it out or catch the
        // exception.
        Assert.Throws<FormatException>(() => PortLinkState.FromString("Port     Link    State   Dupl Speed Trunk Tag Pvid Pri MAC            Name"));
    }
}

public class ShowVlanResultTests
{
    [Fact]
    public void FromTerminalOutput_ReadsEachVlanWithItsPorts()
    {
        var result = ShowVlanResult.FromTerminalOutput(
            "Total PORT-VLAN entries: 2\r\nMaximum PORT-VLAN entries: 4095\r\n\r\n" +
            " PORT-VLAN 1, Name DEFAULT-VLAN, Priority level0, Spanning tree Off\r\n" +
            "  Untagged Ports: (U1/M1)  1  2  3  4  5  6  7  8  9  10  11  12\r\n" +
            "  Untagged Ports: (U1/M1)  13 \r\n" +
            "  Untagged Ports: (U1/M2)  4\r\n\r\n" +
            " PORT-VLAN 20, Name [None], Priority level0, Spanning tree Off\r\n" +
            "  Tagged Ports: (U1/M1)  7\r\n\r\n");

        Assert.Equal([1u, 20u], result.Vlans.Select(v => v.VlanNumber));
        Assert.Equal(["DEFAULT-VLAN", "[None]"], result.Vlans.Select(v => v.Name));
        // 14 ports is 12 on the first line, 13 on the continuation line (which has a trailing
        // space), and 4 on the module-2 line.
        Assert.Equal(14, result.Vlans[0].Ports.Count);
        Assert.Contains(result.Vlans[0].Ports, p => p.PortId == new PortId(1, 1, 12) && !p.Tagged);
        Assert.Contains(result.Vlans[0].Ports, p => p.PortId == new PortId(1, 2, 4));
        var tagged = Assert.Single(result.Vlans[1].Ports);
        // The tagged entry takes its VLAN number, 20, from the PORT-VLAN heading above it.
        Assert.Equal((new PortId(1, 1, 7), true, 20u), (tagged.PortId, tagged.Tagged, tagged.VlanNumber));
    }
}

public class StateTextTests
{
    [Fact]
    public void UnknownText_IsPoeOff_AndNoPortState()
    {
        // Unknown PoE text falls back to Off, while the unknown port-state text below throws
        // instead.
        Assert.Equal(PoeState.Off, PoeStateHelpers.FromString("Fault"));
        Assert.Throws<ArgumentOutOfRangeException>(() => "Err-Disabled".ToPortState());
    }
}
