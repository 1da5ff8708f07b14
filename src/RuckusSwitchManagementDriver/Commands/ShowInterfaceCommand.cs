/*
 * Lists port link states by running the brief interface listing from the user-mode prompt and
 * parsing each output line into a PortLinkState. Any line that doesn't fit the row pattern, or
 * whose state column isn't an accepted word, throws inside PortLinkState.FromString and is
 * skipped. The returned list therefore holds only parsed ports and can be empty.
 */
using RuckusSwitchManagementDriver.Models;
using RuckusSwitchManagementDriver.Transport;
using System.Text.RegularExpressions;

namespace RuckusSwitchManagementDriver.Commands
{
    public class ShowInterfacesCommand : ICommand<List<PortLinkState>?>
    {
       
        public async Task<List<PortLinkState>?> ExecuteAsync(CommandContext context)
        {
            context.WriteLine("show interface brief");
            // Discards the echoed command line so it isn't fed to the parser.
            context.ReadLine(TimeSpan.FromSeconds(5));
            // This can hit the  "Enter Q to quit" bit, but it will just show the rest of the output lol
            string output =  await context.ReadUntilSequence("Switch>", TimeSpan.FromSeconds(5));
            var ports = new  List<PortLinkState>();
            // Stripping carriage returns leaves plain newline separators for the split below.
            output = output.Replace("\r", "");
            foreach (string line in output.Split('\n'))
            {
                try
                {
                    ports.Add(PortLinkState.FromString(line));
                }
                catch
                {
                    //ignored
                }
            }

            return ports;
        }
    }
    
    
    public class PortLinkState
    {
        public static PortLinkState FromString(string input)
        {
            //                                                                   Displayed Tagged      
            //                                                      Status             Changed
            //Port   Name                        ST       Negot   Link    Act Cfg Dup    By

            //9/1/1                              EN!  Auto  10G/F  1G/F      10G/F   No   Introduced
            Match match =
                Regex.Match(input,
                    "(\\d+)/(\\d+)/(\\d+)\\s+(\\S+)\\s+(\\S+)\\s+(\\S+)\\s+(\\S+)\\s+(\\S+)\\s+(\\S+)\\s+(\\S+)\\s+(\\S+)\\s+(\\S+)");
            if (!match.Success)
            {
                throw new FormatException("Invalid interface info format");
            }

            return new PortLinkState
            {
                PortId = new PortId(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value),
                    int.Parse(match.Groups[3].Value)),
                PortState = match.Groups[4].Value.ToPortState(),
                IsTagged = match.Groups[9].Value != "No"
            };
        }

        public PortId PortId { get; private init; }
        
        public PortState PortState { get; private init; }
        
        public bool IsTagged { get; private init; }
    }
    
    
}
