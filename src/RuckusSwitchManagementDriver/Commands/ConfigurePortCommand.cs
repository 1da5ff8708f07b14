/*
 * Enables or disables one port. It steps through privileged, configuration and interface modes,
 * waiting up to five seconds for each prompt, then sends enable or disable followed by three
 * exits, and waits for Switch>.
 */
using RuckusSwitchManagementDriver.Models;
using RuckusSwitchManagementDriver.Transport;

namespace RuckusSwitchManagementDriver.Commands;

public class ConfigurePortCommand : ICommand
{
    readonly PortId _portId;
    readonly bool _enable;

    public ConfigurePortCommand(PortId portId, bool enable)
    {
        _portId = portId;
        _enable = enable;
    }

    public async Task ExecuteAsync(CommandContext context)
    {
        string finalCommand = _enable ? "enable" : "disable";
        
      
        
        // Get to enabled mode
        context.WriteLine("enable");
        await context.ReadUntilSequence("Switch#", TimeSpan.FromSeconds(5));
        
        // configure terminal
        context.WriteLine("conf term");
        await context.ReadUntilSequence("Switch(config)#", TimeSpan.FromSeconds(5));
        
        // configure interface
        context.WriteLine("interface ethernet " + _portId);
        // The interface prompt ends with the port text, so port 1/1/5 waits for "1/1/5)#".
        await context.ReadUntilSequence(_portId + ")#", TimeSpan.FromSeconds(5));
        
        context.WriteLine(finalCommand);
        // The exits are sent back to back; only the closing Switch> read shows the session has
        // reached user mode again.
        context.WriteLine("exit");
        context.WriteLine("exit");
        context.WriteLine("exit");
        // wait for the >
        await context.ReadUntilSequence("Switch>", TimeSpan.FromSeconds(5));
        
    }
}
