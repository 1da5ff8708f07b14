/*
 * Exposes switch checks and port configuration as async methods over one SshContext, and reports
 * results through events rather than return values. The check methods run a show command and raise
 * one event per port, or per port and VLAN. The configure methods send a change and then re-read
 * the matching table. They throw InvalidOperationException if the port is missing or its state did
 * not change, and otherwise raise the same event a check would. The Get methods return parsed
 * results without events, and RunPolling runs the four checks in the background until one full
 * pass succeeds or the object is disposed.
 */
using RuckusSwitchManagementDriver.Commands;
using RuckusSwitchManagementDriver.Models;
using RuckusSwitchManagementDriver.Transport;
using RuckusSwitchManagementDriver.Wrapper.Helpers;
using RuckusSwitchManagementDriver.Wrapper.Models;

namespace RuckusSwitchManagementDriver.Wrapper
{
    public class RuckusControl : IDisposable
    {
        private readonly string _ip;

        private readonly string _password;

        private readonly int _port;

        private readonly string _username;

        /// <summary>
        /// Cancelled on Dispose to end a polling loop started by RunPolling.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Created in the constructor. Every method shares its single connection and lock, so calls
        /// made at the same time run one after another.
        /// </summary>
        private SshContext? _sshContext;

        public RuckusControl(string ip, int port, string username, string password)
        {
            _ip = ip;
            _port = port;
            _username = username;
            _password = password;
            _sshContext = new SshContext(_ip, _port, _username, _password);
        }

        ~RuckusControl() => Dispose(false);

        /// <summary>
        /// Receives a short progress text before each check or configure operation.
        /// </summary>
        public event EventHandler<MessageEventArgs>? BroadcastMessage;

        /// <summary>
        ///     Single port check.
        /// </summary>
        public event EventHandler<PoePortCheckedEventArgs>? PoePortChecked;

        /// <summary>
        /// Raised once per port by CheckLinkState, and once for the changed port by
        /// ConfigurePortLinkState.
        /// </summary>
        public event EventHandler<PortLinkStateCheckedEventArgs>? PortLinkStateChecked;

        public event EventHandler<VlanPortCheckedEventArgs>? VlanPortChecked;

        /// <summary>
        /// Raised only after ConfigureVlanPort confirms that the port no longer appears in the
        /// VLAN.
        /// </summary>
        public event EventHandler<VlanPortRemovedEventArgs>? VlanPortRemoved;

        /// <summary>
        /// Raised once per distinct port by CheckTagState, carrying that port's combined tag flag.
        /// </summary>
        public event EventHandler<TagStatusEventArgs>? TagStatusChanged;

        /// <summary>
        /// Failures from the command arrive already wrapped in InvalidOperationException by
        /// SshContext.
        /// </summary>
        public async Task<T> ExecuteCommand<T>(ICommand<T> command)
        {
            ThrowIfNotConnected();
            return await _sshContext!.ExecuteCommand(command);
        }

        public async Task ExecuteCommand(ICommand command)
        {
            ThrowIfNotConnected();
            await _sshContext!.ExecuteCommand(command);
        }

        public async Task Test()
        {
            await _sshContext!.ExecuteCommand(new TestCommand());
        }

        /// <summary>
        ///     Single check port link state. Port state change event will be raised.
        /// </summary>
        public async Task CheckLinkState()
        {
            ThrowIfNotConnected();
            SendInformation("Checking link state");
            // Handlers run after the command completes, one event per entry in the order the
            // listing returns them.
            var result = await _sshContext!.ExecuteCommand(new ShowInterfacesCommand());
            if (result == null) throw new InvalidOperationException("No result");

            foreach (var portLinkState in result)
                PortLinkStateChecked?.Invoke(this, new PortLinkStateCheckedEventArgs(portLinkState));
        }

        /// <summary>
        ///     Check poe ports voltage, amperage, power. Port poe state event will be raised.
        /// </summary>
        public async Task CheckPoePorts()
        {
            ThrowIfNotConnected();
            SendInformation("Checking POE ports");
            var result = await _sshContext!.ExecuteCommand(new ShowInlinePowerCommand());
            if (result == null) throw new InvalidOperationException("No result");

            foreach (var port in result.Ports) PoePortChecked?.Invoke(this, new PoePortCheckedEventArgs(port));
        }

        public async Task CheckVlanPorts()
        {
            ThrowIfNotConnected();
            SendInformation("Checking VLAN ports");
            var result = await _sshContext!.ExecuteCommand(new ShowVlanCommand());
            if (result == null) throw new InvalidOperationException("No result");

            foreach (var vlan in result.Vlans)
            foreach (var port in vlan.Ports)
                VlanPortChecked?.Invoke(this, new VlanPortCheckedEventArgs(port));
        }

        public async Task CheckTagState()
        {
            ThrowIfNotConnected();
            SendInformation("Checking tag state");
            var result = await _sshContext!.ExecuteCommand(new ShowVlanCommand());
            if (result == null) throw new InvalidOperationException("No result");

            // A port counts as tagged if it is tagged in any VLAN. Untagged in VLAN 1 and tagged
            // in VLAN 10 gives true, in either order, because the flags are combined with OR.
            var portTagStatus = new Dictionary<PortId, bool>();
            foreach (var vlan in result.Vlans)
            foreach (var port in vlan.Ports)
            {
                if (!portTagStatus.ContainsKey(port.PortId))
                    portTagStatus.Add(port.PortId, port.Tagged);
                else
                    portTagStatus[port.PortId] = portTagStatus[port.PortId] || port.Tagged;
            }

            // Raises one event per distinct port, after all VLANs have been merged.
            foreach (var (portId, tagged) in portTagStatus) TagStatusChanged?.Invoke(this, new TagStatusEventArgs(portId, tagged));
        }

        public async Task ConfigurePoePort(PortId portId, bool enabled)
        {
            ThrowIfNotConnected();
            SendInformation($"Setting POE for port enabled to {enabled}");

            // The change is checked by reading the inline power table again. The port's AdminState
            // must then equal the requested value.
            await _sshContext!.ExecuteCommand(new ConfigurePortPoe(portId, enabled));

            var result = await _sshContext.ExecuteCommand(new ShowInlinePowerCommand());
            if (result == null) throw new InvalidOperationException("No result");

            var port = result.Ports.FirstOrDefault(p => p.PortId == portId);
            if (port == null) throw new InvalidOperationException("Port not found");
            if (port.AdminState != enabled) throw new InvalidOperationException("Port state not changed");

            PoePortChecked?.Invoke(this, new PoePortCheckedEventArgs(port));
        }

        public async Task ConfigurePortLinkState(PortId portId, bool enabled)
        {
            ThrowIfNotConnected();
            SendInformation($"Setting port enabled to {enabled}");
            await _sshContext!.ExecuteCommand(new ConfigurePortCommand(portId, enabled));

            var result = await _sshContext.ExecuteCommand(new ShowInterfacesCommand());
            if (result == null) throw new InvalidOperationException("No result");

            var portLinkState = result.FirstOrDefault(p => p.PortId == portId);

            if (portLinkState == null) throw new InvalidOperationException("Port not found");

            // Enabling succeeds for any state other than Disable, and disabling succeeds only for
            // Disable. For example, enabled=true with the state still Disable throws.
            if (portLinkState.PortState == PortState.Disable && enabled)
                throw new InvalidOperationException("Port state not changed");

            if (portLinkState.PortState != PortState.Disable && !enabled)
                throw new InvalidOperationException("Port state not changed");

            PortLinkStateChecked?.Invoke(this, new PortLinkStateCheckedEventArgs(portLinkState));
        }

        /// <summary>
        ///     Configures VLAN port. Port VLAN membership event will be raised.
        /// </summary>
        /// <param name="port">The port ID.</param>
        /// <param name="vlanId">The VLAN ID.</param>
        /// <param name="tagged">A value indicating whether the port is tagged.</param>
        public async Task ConfigureVlanPort(PortId port, int vlanId, bool tagged, bool remove)
        {
            ThrowIfNotConnected();

            SendInformation($"Configuring VLAN port {port} with VLAN ID {vlanId} and tagged={tagged}");
            // Only an untagged add first runs ClearVlanMembershipCommand on the port. Tagged adds
            // and removals skip it.
            if (!tagged && !remove)
                await _sshContext!.ExecuteCommand(new ClearVlanMembershipCommand(port));

            await _sshContext!.ExecuteCommand(new ConfigureVlanEthernetPortCommand(port, vlanId, tagged, remove));

            var result = await _sshContext.ExecuteCommand(new ShowVlanCommand());
            if (result == null) throw new InvalidOperationException("No result");

            // A missing VLAN counts the same as a missing port: vlanPort stays null. That is a
            // failure when adding and a success when removing.
            var vlan = result.Vlans.FirstOrDefault(v => v.VlanNumber == vlanId);
            var vlanPort = vlan?.Ports.FirstOrDefault(x => x.PortId == port);

            if (vlanPort == null && !remove)
                throw new InvalidOperationException("Port not added");

            if (vlanPort != null && remove)
                throw new InvalidOperationException("Port not removed");

            if (!remove)
            {
                if (vlanPort == null)
                    throw new InvalidOperationException("Port not found");

                VlanPortChecked?.Invoke(this, new VlanPortCheckedEventArgs(vlanPort));
            }
            else
            {
                // Reports the tagging flag passed in, since the port no longer appears in the
                // table to read it from.
                VlanPortRemoved?.Invoke(this, new VlanPortRemovedEventArgs(port, vlanId, tagged));
            }
        }

        /// <summary>
        /// Runs the clear with no progress message, no read-back check and no event.
        /// </summary>
        public async Task ClearPortVlansNoEvents(PortId portId)
        {
            await _sshContext!.ExecuteCommand(new ClearVlanMembershipCommand(portId));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Get voltage, amperage, power usage information for all ports.
        /// </summary>
        /// <returns>PoE all port information.</returns>
        public async Task<InlinePowerResponse> GetPoeInfo()
        {
            // Returns the parsed table directly and raises no events. GetPortLinkStates and
            // GetVlanInfo below work the same way.
            return await _sshContext!.ExecuteCommand(new ShowInlinePowerCommand());
        }

        /// <summary>
        ///     Get links states, speed, mdi and tag mode information for all ports.
        /// </summary>
        /// <returns>Port link states.</returns>
        public async Task<List<PortLinkState>> GetPortLinkStates()
        {
            return await _sshContext!.ExecuteCommand(new ShowInterfacesCommand());
        }

        /// <summary>
        ///     Get name, number (id), tagged, ipaddress and mask information for all ports.
        /// </summary>
        public async Task<ShowVlanResult> GetVlanInfo()
        {
            return await _sshContext!.ExecuteCommand(new ShowVlanCommand());
        }

        /// <summary>
        /// Returns at once with nothing to await. Failures inside the loop are caught and retried
        /// in PollInformation.
        /// </summary>
        public void RunPolling()
        {
            Task.Run(async () => { await PollInformation(_cts.Token); }, _cts.Token);
        }

        /// <summary>
        /// The finalizer passes false, so the token source, a managed object, is only cancelled and
        /// disposed on an explicit Dispose.
        /// </summary>
        private void Dispose(bool disposing)
        {
            ReleaseUnmanagedResources();
            if (disposing)
            {
                // Stops a polling loop that is still retrying.
                _cts.Cancel();
                _cts.Dispose();
            }
        }

        private async Task PollInformation(CancellationToken ct)
        {
            // Stops after the first pass in which all four checks succeed, or on cancellation. It
            // is a retry loop, not a periodic poll.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    ThrowIfNotConnected();
                    await CheckLinkState();
                    await CheckPoePorts();
                    await CheckTagState();
                    await CheckVlanPorts();
                    break;
                }
                catch (Exception)
                {
                    // Any failure restarts the whole pass from CheckLinkState after one second, so
                    // the earlier checks may raise their events again.
                    await Task.Delay(1000);
                }
            }
        }

        private void ReleaseUnmanagedResources()
        {
        }

        private void SendInformation(string message)
        {
            BroadcastMessage?.Invoke(this, new MessageEventArgs(message));
        }

        /// <summary>
        /// Tests only that the context object exists. The SSH connection itself is checked per
        /// command inside SshContext.
        /// </summary>
        private void ThrowIfNotConnected()
        {
            if (_sshContext is null) throw new InvalidOperationException("Not connected");
        }
    }
}
