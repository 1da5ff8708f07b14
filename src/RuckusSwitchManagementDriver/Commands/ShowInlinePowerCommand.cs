/*
 * Fetches PoE usage. It enters privileged mode and sends skip, so the listing arrives in one
 * piece. It runs show inline power and drops the text up to the first Switch#, which the echoed
 * command line contains. The next block up to Switch# is kept as the response.
 */
using RuckusSwitchManagementDriver.Transport;

namespace RuckusSwitchManagementDriver.Commands;

public class ShowInlinePowerCommand : ICommand<InlinePowerResponse>
{
    public async Task<InlinePowerResponse> ExecuteAsync(CommandContext context)
    { 
       
        context.WriteLine("enable");
        context.ReadUntilLineEndsWith("Switch#", TimeSpan.FromSeconds(5));
        // disable pagination
        context.WriteLine("skip");
        // wait for the next line
        context.ReadUntilLineEndsWith("Switch#", TimeSpan.FromSeconds(5));
        context.WriteLine("show inline power");

        // Toss out echo line 
        await context.ReadUntilSequence("Switch#", TimeSpan.FromSeconds(5));
       
        // resopnse
        string response = await context.ReadUntilSequence("Switch#", TimeSpan.FromSeconds(5));
        context.WriteLine("exit");
        await context.ReadUntilSequence("Switch>", TimeSpan.FromSeconds(5));
        // A null parse result becomes an exception, so callers get either a full response or a
        // failure.
        return InlinePowerResponse.FromString(response) ?? throw new Exception("Failed to parse inline power response");
    }
}
