/*
 * A round trip into privileged mode and back, waiting up to five seconds for Switch# and then for
 * Switch>.
 */
using RuckusSwitchManagementDriver.Transport;

namespace RuckusSwitchManagementDriver.Commands;

public class TestCommand : ICommand
{
    public async Task ExecuteAsync(CommandContext context)
    { 
        context.WriteLine("enable");
        await context.ReadUntilSequence("Switch#", TimeSpan.FromSeconds(5));
        context.WriteLine("exit");
        await context.ReadUntilSequence("Switch>", TimeSpan.FromSeconds(5));
    }
}
