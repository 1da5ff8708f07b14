/*
 * Event data for one port and whether it is tagged in at least one VLAN.
 */
using RuckusSwitchManagementDriver.Models;

namespace RuckusSwitchManagementDriver.Wrapper.Models
{
    public class TagStatusEventArgs : EventArgs
    {
        public TagStatusEventArgs(PortId portId, bool tagged)
        {
            PortId = portId;
            Tagged = tagged;
        }

        public PortId PortId { get; }

        public bool Tagged { get; }
    }
}
