using RuckusSwitchManagementDriver.Transport;

namespace RuckusSwitchManagementDriver.Commands;

/// <summary>
/// Saves the running configuration with "write memory" and returns to user mode.
/// </summary>
public class SaveCommand : ICommand
{
    public async Task ExecuteAsync(CommandContext context)
    {
        context.WriteLine("enable");
        // Need to read until the trailing # to ensure we can check if we are authorized to write
        await context.ReadUntilSequence("#", TimeSpan.FromMinutes(5));
        
        // Execute the save command
        context.WriteLine("write memory");
        // Need to read until the trailing # to ensure we aren't trying to announce we are done before the command is completed in the MGMT stack
        await context.ReadUntilSequence("#", TimeSpan.FromMinutes(5));
        // "exit" leaves privileged mode; the following wait confirms the "Switch>" prompt.
        context.WriteLine("exit");
        await context.ReadUntilSequence("Switch>", TimeSpan.FromSeconds(5));
    }
}
