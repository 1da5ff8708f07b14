/*
 * Event data holding the PoE readings of one port from the inline power table.
 */
using RuckusSwitchManagementDriver.Commands;

namespace RuckusSwitchManagementDriver.Wrapper.Models
{
    public class PoePortCheckedEventArgs : EventArgs
    {
        public PoePortCheckedEventArgs(PortInlinePowerInfo portData)
        {
            PortData = portData;
        }

        public PortInlinePowerInfo PortData { get; set; }
    }
}
