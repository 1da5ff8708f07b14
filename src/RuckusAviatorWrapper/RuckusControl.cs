using RuckusAviatorWrapper.Helpers;
using RuckusAviatorWrapper.Models;
using RuckusSwitchManagementDriver;
using RuckusSwitchManagementDriver.Commands;
using RuckusSwitchManagementDriver.Transport;

namespace RuckusAviatorWrapper
{
    /// <summary>
    /// Wraps one SSH session to a switch. Every configure method reads the switch back afterwards
    /// and throws InvalidOperationException if the read-back does not show the requested state, so
    /// a call that returns normally means the change was observed.
    /// </summary>
    public class RuckusControl : IDisposable
    {
        /// <summary>
        ///     Event that is triggered when a message is broadcast.
        /// </summary>
        public event EventHandler<MessageEventArgs>? BroadcastMessage;

        /// <summary>
        ///     Event that is triggered when a PoE port is checked.
        /// </summary>
        public event EventHandler<PoePortCheckedEventArgs>? PoePortChecked;

        /// <summary>
        ///     Event that is triggered when a port link state is checked.
        /// </summary>
        public event EventHandler<PortLinkStateCheckedEventArgs>? PortLinkStateChecked;

        /// <summary>
        ///     Event that is triggered when a VLAN port is checked.
        /// </summary>
        public event EventHandler<VlanPortCheckedEventArgs>? VlanPortChecked;

        /// <summary>
        ///     Event that is triggered when a VLAN port is removed.
        /// </summary>
        public event EventHandler<VlanPortRemovedEventArgs>? VlanPortRemoved;

        private readonly string _ip;
        private readonly string _password;
        private readonly int _port;
        private readonly string _username;
        /// <summary>
        /// Cancelled and disposed only on explicit Dispose, so until then a polling run stops only
        /// once one pass succeeds.
        /// </summary>
        private CancellationTokenSource _cts = new();
        private SshContext _sshContext;

        /// <summary>
        ///     Constructor for the RuckusControl class.
        /// </summary>
        /// <param name="ip">IP address of the device to connect to.</param>
        /// <param name="port">SSH port of the device.</param>
        /// <param name="username">Username for the device.</param>
        /// <param name="password">Password for the device.</param>
        public RuckusControl(string ip, int port, string username, string password)
        {
            _ip = ip;
            _port = port;
            _username = username;
            _password = password;
            // The context is created eagerly here, so ThrowIfNotConnected only fails if this field
            // is later set to null; it does not check that an SSH session is live.
            _sshContext = new SshContext(_ip, _port, _username, _password);
        }

        /// <summary>
        /// The finalizer passes false so that it never touches _cts, which may already have been
        /// finalized.
        /// </summary>
        ~RuckusControl()
        {
            Dispose(false);
        }

        /// <summary>
        ///     Executes a command that returns a result on the device.
        /// </summary>
        /// <param name="command">Command to execute.</param>
        /// <returns>The result of the command.</returns>
        public async Task<T> ExecuteCommand<T>(ICommand<T> command)
        {
            ThrowIfNotConnected();
            return await _sshContext.ExecuteCommand(command);
        }

        /// <summary>
        ///     Executes a command on the device.
        /// </summary>
        /// <param name="command">Command to execute.</param>
        public async Task ExecuteCommand(ICommand command)
        {
            ThrowIfNotConnected();
            await _sshContext.ExecuteCommand(command);
        }

        public async Task Test()
        {
            await _sshContext.ExecuteCommand(new TestCommand());
        }

        /// <summary>
        ///     Checks the link state of the device.
        /// </summary>
        public async Task CheckLinkState()
        {
            ThrowIfNotConnected();
            SendInformation("Checking link state");
            // A null result is turned into an exception so that callers and the polling loop see a
            // failure instead of a silent pass with no events.
            var result = await _sshContext.ExecuteCommand(new ShowInterfacesCommand()) ??
                         throw new InvalidOperationException("No result");
            foreach (var item in result)
                PortLinkStateChecked?.Invoke(this, new PortLinkStateCheckedEventArgs(item));
        }

        /// <summary>
        ///     Checks the PoE ports of the device.
        /// </summary>
        public async Task CheckPoePorts()
        {
            ThrowIfNotConnected();
            SendInformation("Checking POE ports");
            var result = await _sshContext.ExecuteCommand(new ShowInlinePowerCommand()) ??
                         throw new InvalidOperationException("No result");
            // Ports is assumed non-null once the response itself is non-null; a null list throws
            // NullReferenceException, which the polling loop treats as a failed pass and retries.
            foreach (var item in result.Ports) PoePortChecked?.Invoke(this, new PoePortCheckedEventArgs(item));
        }

        /// <summary>
        ///     Checks the VLAN ports of the device.
        /// </summary>
        public async Task CheckVlanPorts()
        {
            ThrowIfNotConnected();
            SendInformation("Checking VLAN ports");
            var result = await _sshContext.ExecuteCommand(new ShowVlanCommand()) ??
                         throw new InvalidOperationException("No result");
            // Raises one event per port per VLAN, so a port in several VLANs produces several
            // events.
            foreach (var vlan in result.Vlans)
            foreach (var port in vlan.Ports)
                VlanPortChecked?.Invoke(this, new VlanPortCheckedEventArgs(port));
        }

        /// <summary>
        ///     Configures a PoE port on the device.
        /// </summary>
        /// <param name="portId">Port identifier.</param>
        /// <param name="enabled">Boolean value indicating whether the port should be enabled.</param>
        public async Task ConfigurePoePort(PortId portId, bool enabled)
        {
            ThrowIfNotConnected();
            SendInformation($"Setting POE for port enabled to {enabled}");
            var command = new ConfigurePortPoe(portId, enabled);
            await _sshContext.ExecuteCommand(command);

            // Reads the whole PoE table back to confirm the change took effect, since the
            // configure command returns nothing to check.
            var result = await _sshContext.ExecuteCommand(new ShowInlinePowerCommand()) ??
                         throw new InvalidOperationException("No result");
            var port = result.Ports.FirstOrDefault(p => p.PortId == portId) ??
                       throw new InvalidOperationException("Port not found");
            // Compares the administrative state, not whether power is delivered, so a port enabled
            // with no device attached still counts as changed.
            if (port.AdminState != enabled) throw new InvalidOperationException("Port state not changed");

            PoePortChecked?.Invoke(this, new PoePortCheckedEventArgs(port));
        }

        /// <summary>
        ///     Configures a port link state on the device.
        /// </summary>
        /// <param name="portId">Port identifier.</param>
        /// <param name="enabled">Boolean value indicating whether the port should be enabled.</param>
        public async Task ConfigurePortLinkState(PortId portId, bool enabled)
        {
            ThrowIfNotConnected();
            SendInformation($"Setting port enabled to {enabled}");
            var configureCommand = new ConfigurePortCommand(portId, enabled);
            await _sshContext.ExecuteCommand(configureCommand);

            var result = await _sshContext.ExecuteCommand(new ShowInterfacesCommand()) ??
                         throw new InvalidOperationException("No result");
            var port = result.FirstOrDefault(p => p.PortId == portId) ??
                       throw new InvalidOperationException("Port not found");
            // Any state other than Disable counts as enabled, so a port that is up or down but not
            // disabled satisfies an enable request.
            if (port.PortState == PortState.Disable && enabled) throw new InvalidOperationException("Port state not changed");
            if (port.PortState != PortState.Disable && !enabled) throw new InvalidOperationException("Port state not changed");

            PortLinkStateChecked?.Invoke(this, new PortLinkStateCheckedEventArgs(port));
        }

        /// <summary>
        ///     Configures a VLAN port on the device.
        /// </summary>
        /// <param name="port">Port identifier.</param>
        /// <param name="vlanId">VLAN ID to configure.</param>
        /// <param name="tagged">Boolean value indicating whether the port should be tagged.</param>
        /// <param name="remove">Boolean value indicating whether the port should be removed from the VLAN.</param>
        public async Task ConfigureVlanPort(PortId port, int vlanId, bool tagged, bool remove)
        {
            ThrowIfNotConnected();
            SendInformation($"Configuring VLAN port {port} with VLAN ID {vlanId} and tagged={tagged}");
            // An untagged add first clears the port's existing VLAN memberships, because a port
            // can be untagged in only one VLAN. Tagged adds and removals leave other memberships
            // untouched.
            if (!tagged && !remove) await _sshContext.ExecuteCommand(new ClearVlanMembershipCommand(port));
            var configureCommand = new ConfigureVlanEthernetPortCommand(port, vlanId, tagged, remove);
            await _sshContext.ExecuteCommand(configureCommand);

            var result = await _sshContext.ExecuteCommand(new ShowVlanCommand()) ??
                         throw new InvalidOperationException("No result");
            // A missing VLAN is handled like a missing port: vlanPort becomes null, which fails an
            // add and satisfies a removal.
            var vlan = result.Vlans.FirstOrDefault(v => v.VlanNumber == vlanId);
            var vlanPort = vlan?.Ports.FirstOrDefault(x => x.PortId == port);

            // These two checks cover both mismatches between the requested change and the
            // read-back. The null check below only narrows the type for the event.
            if (vlanPort == null && !remove) throw new InvalidOperationException("Port not added");
            if (vlanPort != null && remove) throw new InvalidOperationException("Port not removed");
            if (!remove)
            {
                if (vlanPort == null) throw new InvalidOperationException("Port not found");
                VlanPortChecked?.Invoke(this, new VlanPortCheckedEventArgs(vlanPort));
            }
            else
            {
                // The removed event echoes the tagged argument as given by the caller; the switch
                // no longer reports the port, so this value is not read back from it.
                VlanPortRemoved?.Invoke(this, new VlanPortRemovedEventArgs(port, vlanId, tagged));
            }
        }

        /// <summary>
        /// Runs the same clear as an untagged add, but with no connection check, no status message,
        /// no read-back and no events.
        /// </summary>
        public async Task ClearPortVlansNoEvents(PortId portId)
        {
            await _sshContext.ExecuteCommand(new ClearVlanMembershipCommand(portId));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Gets the PoE information from the device and returns it as an InlinePowerResponse object.
        /// </summary>
        /// <returns>An InlinePowerResponse object containing the current PoE information from the device.</returns>
        public async Task<InlinePowerResponse?> GetPoeInfo()
        {
            return await _sshContext.ExecuteCommand(new ShowInlinePowerCommand());
        }

        /// <summary>
        ///     Gets the current port link states from the device.
        /// </summary>
        /// <returns>A List of PortLinkState objects containing the current port link states from the device.</returns>
        public async Task<List<PortLinkState>?> GetPortLinkStates()
        {
            return await _sshContext.ExecuteCommand(new ShowInterfacesCommand());
        }

        /// <summary>
        ///     Returns the VLAN information from the device.
        /// </summary>
        /// <returns> VLAN Information for the device.</returns>
        public async Task<ShowVlanResult?> GetVlanInfo()
        {
            return await _sshContext.ExecuteCommand(new ShowVlanCommand());
        }

        /// <summary>
        ///     Runs the polling task.
        /// </summary>
        public void RunPolling()
        {
            // Fire-and-forget: the task is not returned, so exceptions inside the task are not
            // observed by the caller. Each call starts another independent loop on the same token.
            Task.Run(async () => { await PollInformation(_cts.Token); }, _cts.Token);
        }

        /// <summary>
        ///     Disposes the RuckusControl object.
        /// </summary>
        /// <param name="disposing">Boolean value indicating whether the object is disposing.</param>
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

        /// <summary>
        ///     Polls for information from the device.
        /// </summary>
        /// <param name="ct">CancellationToken to cancel the polling.</param>
        private async Task PollInformation(CancellationToken ct)
        {
            // Retries the full pass until it succeeds once, then exits; this is not continuous
            // polling. A failure in a later step repeats the earlier steps and their events on the
            // next attempt.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    ThrowIfNotConnected();
                    await CheckLinkState();
                    await CheckPoePorts();
                    await CheckVlanPorts();
                    break;
                }
                catch (Exception)
                {
                    // The delay takes no token, so after cancellation the loop may still wait up
                    // to one second before it sees the flag.
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        ///     Releases any unmanaged resources.
        /// </summary>
        private void ReleaseUnmanagedResources()
        {
        }

        /// <summary>
        ///     Sends an information message.
        /// </summary>
        /// <param name="message">Message to send.</param>
        private void SendInformation(string message)
        {
            BroadcastMessage?.Invoke(this, new MessageEventArgs(message));
        }

        /// <summary>
        ///     Throws an exception if the device is not connected.
        /// </summary>
        private void ThrowIfNotConnected()
        {
            if (_sshContext is null) throw new InvalidOperationException("Not connected");
        }
    }
}
