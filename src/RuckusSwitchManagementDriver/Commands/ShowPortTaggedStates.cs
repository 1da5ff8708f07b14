using System.Text.RegularExpressions;
using RuckusSwitchManagementDriver.Models;

namespace RuckusSwitchManagementDriver.Commands
{
    public class ShowPortTaggedStates
    {
    }

    /*
     *
     *
Total PORT-VLAN entries: 3
Maximum PORT-VLAN entries: 4095

 PORT-VLAN 1, Name DEFAULT-VLAN, Priority level0, Spanning tree Off
  L2 protocol none
  Not member of any *active* routing instances.
  Associated Virtual Interface Id: NONE
  Untagged Ports: (U1/M1)  1  2  3  4  5  6  7  8  9  10  11  12
  Untagged Ports: (U1/M1)  13  14  15  16  17  18 
  Untagged Ports: (U1/M2)  6  7  8  9  10  11  12
  Untagged Ports: (U1/M2)  13  14  15  16  17  18 
  Untagged Ports: (U1/M2)  20 
  Untagged Ports: (U1/M3)  1  2  3  4  5  6  7  8  9  10  11  12
  Untagged Ports: (U1/M3)  13  14  15  16  17  18
  
 PORT-VLAN 2, Name TestL3, Priority level0, Spanning tree Off
  L2 protocol none
  Associated Virtual Interface Id: 2
  Associated with following virtual interfaces:
   Ve2 (Active)
  Router Interface configured: 2
  Untagged Ports: (U1/M1)  1  2  3  4  5  6  7  8  9  10  11  12
  Untagged Ports: (U1/M1)  13  14  15  16  17  18 
  Untagged Ports: (U1/M2)  6  7  8
  Tagged Ports:    (U1/M2)  9  10  11  12  13  14  15  16  17  18  19  20 

 PORT-VLAN 2150, Name Static10, Priority level0, Spanning tree Off
  L2 protocol none
  Not member of any *active* routing instances.
  Associated Virtual Interface Id: NONE
  Untagged Ports: (U1/M1)  1  2  3  4  5  6  7  8  9  10  11  12
  Untagged Ports: (U1/M1)  13  14  15  16  17  18
*/
    public class ShowVlanResult
    {
        /// <summary>
        /// One entry per VLAN block, in output order.
        /// </summary>
        public List<VlanInfo> Vlans = new();

        /// <summary>
        /// Splits "show vlan" output into one block per "PORT-VLAN" header, then reads each block's
        /// header and port lines; blocks with an unreadable header are skipped.
        /// </summary>
        public static ShowVlanResult FromTerminalOutput(string input)
        {
            var vlanResult = new ShowVlanResult();
            // Lazy match plus lookahead stops each block just before the next, possibly indented,
            // "PORT-VLAN" or the end of input; Multiline makes ^ match at each line start.
            const string vlanInfoPattern = "(^ *PORT-VLAN [\\d\\D]+?)(?= *PORT-VLAN|\\z)";
            // Extract vlan specific info with lookahead
            foreach (Match vlanMatch in Regex.Matches(input, vlanInfoPattern, RegexOptions.Multiline))
            {
                // if port vlan match is successful, parse the port vlan info
                if (vlanMatch is not null)
                {
                    Match vlanGeneralMatch =
                        Regex.Match(vlanMatch.Value,
                            "PORT-VLAN (\\d+), Name (.+?), Priority level(\\d+), Spanning tree (.+)\\s");
                    if (vlanGeneralMatch.Success && vlanGeneralMatch.Groups.Count == 5 &&
                        uint.TryParse(vlanGeneralMatch.Groups[1].Value, out uint vlanNumber) &&
                        uint.TryParse(vlanGeneralMatch.Groups[3].Value, out uint priority))
                    {
                        string name = vlanGeneralMatch.Groups[2].Value;
                        // Spanning tree counts as enabled only when its text contains "On".
                        bool stpOn = vlanGeneralMatch.Groups[4].Value.Contains("On");

                        var vlanInfo = new VlanInfo
                            {
                                Name = name,
                                VlanNumber = vlanNumber,
                                Priority = priority,
                                SpanningTreeEnabled = stpOn,
                                Ports = new List<VlanPortInfo>()
                            }
                            ;
                        vlanResult.Vlans.Add(vlanInfo);
                        // Lines are split on "\r\n" only; output with bare "\n" comes through as
                        // one line and yields at most one module's ports.
                        foreach (string line in vlanMatch.Value.Split("\r\n"))
                        {
                            // make sure its either tagged ports or untagged ports
                            if (line.Contains("Untagged Ports") || line.Contains("Tagged Ports"))
                            {
                                // parse out if its tagged or untagged
                                bool tagged = line.Contains("Tagged Ports");

                                // parse out the port module number, i.e (U1/M1) -> 1/1
                                Match portMatch = Regex.Match(line, @"\(U(\d+?)\/M(\d+)\)");
                                // "(U1/M2)" gives stack 1, module 2, used for every port number on
                                // that line.
                                if (portMatch.Success && portMatch.Groups.Count == 3 &&
                                    int.TryParse(portMatch.Groups[1].Value, out int stackId) &&
                                    int.TryParse(portMatch.Groups[2].Value, out int moduleId))
                                {
                                    // extract the port numbers and create the PortId object
                                    foreach (Match portNumberMatch in Regex.Matches(line, @"\s(\d+?)(?=\s|$)"))
                                    {
                                        if (int.TryParse(portNumberMatch.Groups[1].Value, out int portNumber))
                                        {
                                            PortId portId = new PortId(stackId, moduleId, portNumber);
                                            vlanInfo.Ports.Add(new VlanPortInfo
                                            {
                                                PortId = portId,
                                                VlanNumber = vlanNumber,
                                                Tagged = tagged
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return vlanResult;
        }
    }

    /// <summary>
    /// One VLAN from "show vlan" with its member ports.
    /// </summary>
    public class VlanInfo
    {
        public string Name = "";
        public uint Priority;
        public bool SpanningTreeEnabled;
        public List<VlanPortInfo> Ports = new List<VlanPortInfo>();
        
        public uint VlanNumber;
    }

    /// <summary>
    /// One port's membership in one VLAN, tagged or untagged.
    /// </summary>
    public class VlanPortInfo
    {
        public PortId PortId;
        public bool Tagged;
        public uint VlanNumber;
    }
}
