/*
 * Adds or removes one port as a tagged or untagged member of a VLAN. It walks into privileged,
 * configuration and VLAN modes, sends a single membership line, then exits three times back to
 * Switch>. Every prompt wait allows up to five seconds.
 */
using RuckusSwitchManagementDriver.Models;
using RuckusSwitchManagementDriver.Transport;

namespace RuckusSwitchManagementDriver.Commands;

public class ConfigureVlanEthernetPortCommand : ICommand
{
    PortId _port;
    readonly int _vlanId;
    readonly bool _tagged;
    readonly bool _remove;

    public ConfigureVlanEthernetPortCommand(PortId port, int vlanId, bool tagged, bool remove)
    {
        _port = port;
        _vlanId = vlanId;
        _tagged = tagged;
        _remove = remove;
    }

    public async Task ExecuteAsync(CommandContext context)
    {
        // enable
        context.WriteLine("enable");
        await context.ReadUntilSequence("Switch#", TimeSpan.FromSeconds(5));
        
        //configure terminal
        context.WriteLine("configure terminal");
        await context.ReadUntilSequence("Switch(config)#", TimeSpan.FromSeconds(5));
        
        //configure vlan
        context.WriteLine($"vlan {_vlanId} by port");
        // For VLAN 10 this sends "vlan 10 by port" and then waits for the prompt
        // "Switch(config-vlan-10)#".
        await context.ReadUntilSequence($"Switch(config-vlan-{_vlanId})#",
            TimeSpan.FromSeconds(5));  // now we're in config-vlan-2#
        
        // configure port
        string tagUntagged = _tagged ? "tagged" : "untagged";
        string portConfig = $"{tagUntagged} ethernet {_port}";
        // With tagged and remove both set, port 1/1/3 sends "no tagged ethernet 1/1/3"; with
        // neither set, it sends "untagged ethernet 1/1/3".
        context.WriteLine(_remove ? "no " + portConfig : portConfig);
        context.ReadUntilLineEndsWith(")#", TimeSpan.FromSeconds(5));

        //  exit
        context.WriteLine("exit");
        context.WriteLine("exit");
        context.WriteLine("exit");
        await context.ReadUntilSequence("Switch>", TimeSpan.FromSeconds(5));
    }
}
