/*
 * Turns an inline power listing into a capacity summary and per-port rows. The capacity line must
 * be present; every line is then offered to PortInlinePowerInfo.FromString, and only rows that
 * parse are kept. PoeStateHelpers maps the operational column. Parse failures return null instead
 * of throwing.
 */
using RuckusSwitchManagementDriver.Models;
using System.Text.RegularExpressions;

namespace RuckusSwitchManagementDriver.Commands
{
    public class InlinePowerResponse
    {
        public static InlinePowerResponse? FromString(string input)
        {
            try
            {
                // Why you have to do this to unify line feed conventions, I do not know
                input = input.Replace("\r\n", "\n");
                // Extract capacity and free power from the first line
                Match match =
                    Regex.Match(input, @"Power Capacity: \s+Total is (\d+) mWatts. Current Free is (\d+) mWatts.");
                // Without the capacity line the whole listing is rejected, even if port rows are
                // present.
                if (!match.Success)
                {
                    return null;
                }


                // A number above int.MaxValue makes int.Parse throw, and the catch below turns
                // that into null.
                int capacity = int.Parse(match.Groups[1].Value);
                int free = int.Parse(match.Groups[2].Value);
                var ports = new List<PortInlinePowerInfo>();
                // Header, separator and blank lines fail the row pattern and are skipped, so no
                // fixed line positions are assumed.
                foreach (string portInfo in input.Split("\n"))
                {
                    PortInlinePowerInfo? powerInfo = PortInlinePowerInfo.FromString(portInfo);
                    if (powerInfo is not null)
                    {
                        ports.Add(powerInfo);
                    }
                }

                return new InlinePowerResponse
                    { Capacity = capacity, Free = free, Ports = ports };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Capacity and Free hold the first and second numbers of the capacity line, in mWatts.
        /// </summary>
        public int Capacity { get; set; }

        public int Free { get; set; }

        public List<PortInlinePowerInfo> Ports { get; private init; }
    }

    public enum PoeState
    {
        On,
        NonPd,
        Off
    }

    public class PoeStateHelpers
    {
        /// <summary>
        /// Matching is exact and case-sensitive; any unrecognised text is reported as Off rather
        /// than rejected.
        /// </summary>
        public static PoeState FromString(string input)
        {
            return input switch
            {
                "On" => PoeState.On,
                "Non-PD" => PoeState.NonPd,
                "Off" => PoeState.Off,
                _ => PoeState.Off
            };
        }
    }

    public class PortInlinePowerInfo
    {
        /// <summary>
        /// Parses one table row of eleven columns starting with stack/module/port, skipping the
        /// power-range column before priority; returns null for non-matching or non-numeric rows.
        /// </summary>
        public static PortInlinePowerInfo? FromString(string input)
        {
            try
            {
                /*
                 * 1/1/1        On           On           27515     28225     A          3         0.44-1.44W 2             PowerGood
                 */
                Match match =
                    Regex.Match(input, "(\\d+)/(\\d+)/(\\d+)\\s+(\\S+)\\s+(\\S+)\\s+(\\S+)\\s+(\\S+)\\s+(\\S+)\\s+(\\S+)\\s+\\S+\\s+(\\S+)\\s+(\\S+)");
                if (!match.Success)
                {
                    return null;
                }

                // For the sample row: groups 1 to 3 give PortId 1/1/1, and On/On give AdminState
                // true and PoeState.On. Consumed is 27515, allocated 28225, PdType A and PdClass
                // 3. The unnamed group skips 0.44-1.44W, leaving Priority 2 and FaultStatus
                // PowerGood.
                return new PortInlinePowerInfo
                {
                    PortId = new PortId(int.Parse(match.Groups[1].Value),
                                int.Parse(match.Groups[2].Value),
                                int.Parse(match.Groups[3].Value)),
                    AdminState = match.Groups[4].Value.Contains("On"),
                    OperState = PoeStateHelpers.FromString(match.Groups[5].Value),
                    PowerConsumed = int.Parse(match.Groups[6].Value),
                    PowerAllocated = int.Parse(match.Groups[7].Value),
                    PdType = match.Groups[8].Value,
                    PdClass = match.Groups[9].Value,
                    Priority = int.Parse(match.Groups[10].Value),
                    FaultStatus = match.Groups[11].Value
                };
            }
            catch
            {
                // A non-numeric consumed, allocated or priority column makes int.Parse throw, so
                // only that row is dropped.
                return null;
            }
        }

        public bool AdminState { get; set; }
        public string FaultStatus { get; set; }
        public PoeState OperState { get; set; }
        public string PdClass { get; set; }

        public string PdType { get; set; }

        public PortId PortId { get; set; }

        public int PowerAllocated { get; set; }

        public int PowerConsumed { get; set; }

        public int Priority { get; set; }
    }
}
