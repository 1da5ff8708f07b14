/*
 * Event data types that each carry one switch port result: PoE power info, a link state, a VLAN
 * membership entry, or the details of a removed VLAN membership.
 */
using RuckusSwitchManagementDriver;
using RuckusSwitchManagementDriver.Commands;

namespace RuckusAviatorWrapper.Models;

public class PoePortCheckedEventArgs : EventArgs
{
    public PoePortCheckedEventArgs(PortInlinePowerInfo portData)
    {
        PortData = portData;
    }

    /// <summary>
    /// Unlike the other argument types here, PortData has a public setter, so a handler can replace
    /// it.
    /// </summary>
    public PortInlinePowerInfo PortData { get; set; }
}

public class PortLinkStateCheckedEventArgs : EventArgs
{
    public PortLinkStateCheckedEventArgs(PortLinkState portLinkState)
    {
        PortLinkState = portLinkState;
    }

    public PortLinkState PortLinkState { get; }
}

public class VlanPortCheckedEventArgs : EventArgs
{
    public VlanPortCheckedEventArgs(VlanPortInfo vlanPortInfo)
    {
        VlanPortInfo = vlanPortInfo;
    }

    public VlanPortInfo VlanPortInfo { get; }
}

public class VlanPortRemovedEventArgs : EventArgs
{
    /// <summary>
    /// Holds the caller's request values because a removed port has no VLAN entry left to report.
    /// </summary>
    public VlanPortRemovedEventArgs(PortId portId, int vlanId, bool tagged)
    {
        PortId = portId;
        VlanId = vlanId;
        Tagged = tagged;
    }

    public PortId PortId { get; }

    public bool Tagged { get; }

    public int VlanId { get; }
}
