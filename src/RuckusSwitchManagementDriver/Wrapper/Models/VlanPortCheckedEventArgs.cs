/*
 * Event data for one port's membership entry in one VLAN, raised per port and per VLAN.
 */
using RuckusSwitchManagementDriver.Commands;

namespace RuckusSwitchManagementDriver.Wrapper.Models
{
    public class VlanPortCheckedEventArgs : EventArgs
    {
        public VlanPortCheckedEventArgs(VlanPortInfo vlanPortInfo)
        {
            VlanPortInfo = vlanPortInfo;
        }

        public VlanPortInfo VlanPortInfo { get; }
    }
}
