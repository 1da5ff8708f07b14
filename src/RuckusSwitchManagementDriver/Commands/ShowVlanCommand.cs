/*
 * Reads the VLAN table. It enters privileged mode and sends skip, then show vlan. It keeps the
 * text between the echoed command and the next Switch# prompt, exits to Switch>, and hands that
 * text to ShowVlanResult.FromTerminalOutput.
 */
using RuckusSwitchManagementDriver.Transport;

namespace RuckusSwitchManagementDriver.Commands;

public class ShowVlanCommand: ICommand<ShowVlanResult>
{
    public async Task<ShowVlanResult> ExecuteAsync(CommandContext context)
    {
        context.WriteLine("enable");
        context.ReadUntilLineEndsWith("Switch>enable", TimeSpan.FromSeconds(5));
        await context.ReadUntilSequence("Switch#", TimeSpan.FromSeconds(500));
        context.WriteLine("skip");

        context.WriteLine("show vlan");
        context.ReadUntilLineEndsWith("Switch#show vlan", TimeSpan.FromSeconds(5));
        string vlanLines = await context.ReadUntilSequence("Switch#", TimeSpan.FromSeconds(5));
        context.WriteLine("exit");
        await context.ReadUntilSequence("Switch>", TimeSpan.FromSeconds(5));
        return ShowVlanResult.FromTerminalOutput(vlanLines);
    }
}
