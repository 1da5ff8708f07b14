/*
 * Event data for a confirmed removal: the port, the VLAN number and the tagging flag the caller
 * passed in.
 */
using RuckusSwitchManagementDriver.Models;

namespace RuckusSwitchManagementDriver.Wrapper.Models
{
    public class VlanPortRemovedEventArgs : EventArgs
    {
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
}
