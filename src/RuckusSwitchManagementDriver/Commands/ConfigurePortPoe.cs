/*
 * Turns PoE on or off for one port. It steps through privileged, configuration and interface
 * modes, waiting up to five seconds for each prompt, then sends the inline power line and three
 * exits, and waits for Switch>.
 */
using RuckusSwitchManagementDriver.Models;
using RuckusSwitchManagementDriver.Transport;

namespace RuckusSwitchManagementDriver.Commands;

public class ConfigurePortPoe : ICommand
{

    readonly PortId _portId;
    readonly bool _enable;

    public ConfigurePortPoe(PortId portId, bool enable)
    {
        _portId = portId;
        _enable = enable;
    }

    public async Task ExecuteAsync(CommandContext context)
    {
        // Prefixing "no" reverses the setting, so false sends "no inline power".
        string finalCommand = _enable ? "inline power" : "no inline power";
        
      
        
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
