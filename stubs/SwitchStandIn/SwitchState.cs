// Stand-in for the managed switch (a device, not rebuilt): the state of a plain 28-port switch and
// its CLI commands, shared by every SSH session of SwitchServer. Not a switch.
using System.Text;

namespace SwitchStandIn;

/// <summary>
/// CLI mode of one session; each mode has its own prompt.
/// </summary>
public enum Mode
{
    User, Privileged, Config, Interface, Vlan
}

/// <summary>
/// What one SSH session is doing: its mode and the port or VLAN it configures.
/// </summary>
public class ShellSession
{
    public Mode Mode { get; set; }

    public SwitchPort? Port { get; set; }

    public int VlanId { get; set; }

    public string Prompt => Mode switch
    {
        Mode.User => "Switch>",
        Mode.Privileged => "Switch#",
        Mode.Config => "Switch(config)#",
        Mode.Interface => $"Switch(config-if-e1000-{Port})#",
        _ => $"Switch(config-vlan-{VlanId})#"
    };
}

/// <summary>
/// One port; a device may hang on it: 1 powered by PoE, 2 without PoE.
/// </summary>
public class SwitchPort(int module, int number, int device)
{
    public int Module { get; } = module;

    public int Number { get; } = number;

    public int Device { get; } = device;

    public bool Enabled { get; set; } = true;

    public bool HasPoe => Module == 1;

    public bool PoeOn { get; set; } = module == 1;

    public bool Powering => HasPoe && PoeOn && Device == 1;

    public override string ToString() => $"1/{Module}/{Number}";
}

/// <summary>
/// Ports 1/1/1-24 (PoE) and 1/2/1-4 (uplinks), the VLANs and the saved configuration; every
/// command runs under one lock.
/// </summary>
public class SwitchState
{
    private const int PoeBudget = 370000;

    private const int Allocated = 30000;

    private readonly object _lock = new();

    private readonly List<SwitchPort> _ports = new();

    private readonly SortedDictionary<int, Vlan> _vlans = new();

    public SwitchState()
    {
        // The devices are fixed at construction: 1/1/1-4 carry a PoE device, 1/1/5-6 a device
        // without PoE, and the rest nothing. Link and PoE output follow these numbers, unlike a
        // real switch, where they follow what is plugged into each port.
        for (var number = 1; number <= 24; number++) _ports.Add(new SwitchPort(1, number, number <= 4 ? 1 : number <= 6 ? 2 : 0));
        for (var number = 1; number <= 4; number++) _ports.Add(new SwitchPort(2, number, 0));
        _vlans[1] = new Vlan("DEFAULT-VLAN");
        _vlans[1].Untagged.UnionWith(_ports);
        SavedConfiguration = Render();
    }

    /// <summary>
    /// What "write memory" last kept: the running state as the show commands print it.
    /// </summary>
    public string SavedConfiguration { get; private set; }

    /// <summary>
    /// Runs one command line in the session's mode and returns its output, each line ending in CRLF.
    /// </summary>
    public string Execute(ShellSession session, string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var text = string.Join(' ', words);
        lock (_lock)
        {
            switch (session.Mode, text)
            {
                case (_, ""):
                case (Mode.Privileged, "skip"):
                    return "";
                case (Mode.User or Mode.Privileged, "enable"):
                    session.Mode = Mode.Privileged;
                    return "";
                case (Mode.User or Mode.Privileged, "show interface brief"):
                    return ShowInterfaceBrief();
                case (Mode.Privileged, "show inline power"):
                    return ShowInlinePower();
                case (Mode.Privileged, "show vlan"):
                    return ShowVlan();
                case (Mode.Privileged, "write memory"):
                    // "write memory" keeps the text of the three show commands, unlike a real
                    // switch, which saves its configuration as CLI commands to its startup
                    // configuration.
                    SavedConfiguration = Render();
                    return "Write startup-config done.\r\n";
                case (Mode.Privileged, "conf term" or "configure terminal"):
                    session.Mode = Mode.Config;
                    return "";
                case (Mode.Privileged, "exit"):
                    session.Mode = Mode.User;
                    return "";
                case (Mode.Config, "exit"):
                    session.Mode = Mode.Privileged;
                    return "";
                case (Mode.Interface or Mode.Vlan, "exit"):
                    session.Mode = Mode.Config;
                    return "";
                case (Mode.Interface, "enable" or "disable"):
                    session.Port!.Enabled = text == "enable";
                    return "";
                case (Mode.Interface, "inline power" or "no inline power") when session.Port!.HasPoe:
                    session.Port.PoeOn = text == "inline power";
                    return "";
                case (Mode.Interface, "vlan-config remove all"):
                    foreach (var vlan in _vlans.Values) vlan.Remove(session.Port!);
                    return "";
            }

            if (session.Mode == Mode.Config && words is ["interface", "ethernet", var portText] && Find(portText) is { } port)
            {
                session.Mode = Mode.Interface;
                session.Port = port;
                return "";
            }

            if (session.Mode == Mode.Config && words is ["vlan", var idText, "by", "port"] && int.TryParse(idText, out var id) && id is >= 1 and <= 4095)
            {
                if (!_vlans.ContainsKey(id)) _vlans[id] = new Vlan("[None]");
                session.Mode = Mode.Vlan;
                session.VlanId = id;
                return "";
            }

            if (session.Mode == Mode.Vlan && words.Length >= 3 && words[^2] == "ethernet" && Find(words[^1]) is { } member)
            {
                var vlan = _vlans[session.VlanId];
                switch (string.Join(' ', words[..^2]))
                {
                    case "tagged":
                        vlan.Remove(member);
                        vlan.Tagged.Add(member);
                        return "";
                    case "untagged":
                        foreach (var other in _vlans.Values) other.Untagged.Remove(member);
                        vlan.Remove(member);
                        vlan.Untagged.Add(member);
                        return "";
                    case "no tagged":
                        vlan.Tagged.Remove(member);
                        return "";
                    case "no untagged":
                        vlan.Untagged.Remove(member);
                        return "";
                }
            }

            return "Error - invalid input\r\n";
        }
    }

    private SwitchPort? Find(string text) => _ports.FirstOrDefault(p => p.ToString() == text);

    private string Render() => ShowInterfaceBrief() + ShowInlinePower() + ShowVlan();

    private string ShowInterfaceBrief()
    {
        var text = new StringBuilder("Port     Link    State   Dupl Speed Trunk Tag Pvid Pri MAC            Name\r\n");
        foreach (var port in _ports)
        {
            var link = !port.Enabled ? "Disable" : port.Device != 0 ? "Up" : "Down";
            var columns = link == "Up" ? "Forward Full 1G   " : "None    None None ";
            var tagged = _vlans.Values.Any(v => v.Tagged.Contains(port)) ? "Yes" : "No ";
            var pvid = _vlans.FirstOrDefault(v => v.Value.Untagged.Contains(port)).Key;
            text.Append($"{port,-8} {link,-7} {columns} None  {tagged} {(pvid == 0 ? "None" : pvid),-4} 0   cc4e.2400.{port.Module:D2}{port.Number:D2}\r\n");
        }

        return text.ToString();
    }

    private string ShowInlinePower()
    {
        var poePorts = _ports.Where(p => p.HasPoe).ToList();
        var free = PoeBudget - poePorts.Count(p => p.Powering) * Allocated;
        var text = new StringBuilder($"Power Capacity:     Total is {PoeBudget} mWatts. Current Free is {free} mWatts.\r\n\r\n");
        text.Append(" Port    Admin Oper    ---Power(mWatts)---  PD Type  PD Class Power      Pri Fault\r\n");
        text.Append("         State State   Consumed  Allocated                   Range          Error\r\n");
        text.Append("-------------------------------------------------------------------------------------\r\n");
        foreach (var port in poePorts)
        {
            var oper = port.Powering ? "On" : port.PoeOn && port.Device == 2 ? "Non-PD" : "Off";
            // A powered device draws a few thousand mW of its own.
            var consumed = port.Powering ? 3000 + 250 * port.Number : 0;
            var allocated = port.Powering ? Allocated : 0;
            var type = port.Powering ? "802.3at  4        0.44-30.00W" : "n/a      n/a      n/a        ";
            text.Append($" {port,-7} {(port.PoeOn ? "On" : "Off"),-5} {oper,-7} {consumed,-9} {allocated,-10} {type} 3   {(port.Powering ? "PowerGood" : "n/a")}\r\n");
        }

        return text.ToString();
    }

    private string ShowVlan()
    {
        var text = new StringBuilder($"Total PORT-VLAN entries: {_vlans.Count}\r\nMaximum PORT-VLAN entries: 4095\r\n\r\n");
        foreach (var (id, vlan) in _vlans)
        {
            text.Append($" PORT-VLAN {id}, Name {vlan.Name}, Priority level0, Spanning tree Off\r\n");
            foreach (var (kind, members) in new[] { ("Untagged", vlan.Untagged), ("Tagged", vlan.Tagged) })
            foreach (var module in members.OrderBy(p => p.Module).ThenBy(p => p.Number).GroupBy(p => p.Module))
            foreach (var chunk in module.Chunk(12))
                text.Append($"  {kind} Ports: (U1/M{module.Key}){string.Concat(chunk.Select(p => $"  {p.Number}"))}\r\n");
            text.Append("\r\n");
        }

        return text.ToString();
    }

    private class Vlan(string name)
    {
        public string Name { get; } = name;

        public HashSet<SwitchPort> Tagged { get; } = new();

        public HashSet<SwitchPort> Untagged { get; } = new();

        public void Remove(SwitchPort port)
        {
            Tagged.Remove(port);
            Untagged.Remove(port);
        }
    }
}
