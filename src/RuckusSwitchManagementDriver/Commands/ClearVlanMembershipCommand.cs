/*
 * Removes all VLAN membership from one port. It goes through privileged, configuration and
 * interface modes, sends "vlan-config remove all", then sends three exits. It waits only twice,
 * each time for up to five seconds: first for the interface prompt ending ")#" before the removal,
 * then for a ">" prompt after the exits.
 */
using RuckusSwitchManagementDriver.Models;
using RuckusSwitchManagementDriver.Transport;
using Serilog;

namespace RuckusSwitchManagementDriver.Commands;

public class ClearVlanMembershipCommand : ICommand
{
    readonly PortId _portId;

    public ClearVlanMembershipCommand(PortId portId)
    {
        _portId = portId;
    }


    public async Task ExecuteAsync(CommandContext context)
    {
        // configure terminal
        context.WriteLine("enable");
        context.WriteLine("configure terminal");

        // configure interface
        context.WriteLine($"interface ethernet {_portId}");
        
        // remove vlan membership
        Log.Information("Removing vlan membership for port {PortId}", _portId);
        await context.ReadUntilSequence(")#", TimeSpan.FromSeconds(5)); //wait for the interface to be configured
        context.WriteLine("vlan-config remove all");
        // The three exits leave interface, configuration and privileged modes in turn, returning
        // to the user prompt that the final wait looks for.
        context.WriteLine("exit");
        context.WriteLine("exit"); 
        context.WriteLine("exit");  
        Log.Information("Vlan membership removed for port {PortId}", _portId);
        await context.ReadUntilSequence(">", TimeSpan.FromSeconds(5));
        Log.Information("Command completed");
    }
}
