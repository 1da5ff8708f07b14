/*
 * Event data holding one port's link state, read from the interface listing.
 */
using RuckusSwitchManagementDriver.Commands;

namespace RuckusSwitchManagementDriver.Wrapper.Models
{
    public class PortLinkStateCheckedEventArgs : EventArgs
    {
        public PortLinkStateCheckedEventArgs(PortLinkState portLinkState)
        {
            PortLinkState = portLinkState;
        }

        public PortLinkState PortLinkState { get; }
    }
}
