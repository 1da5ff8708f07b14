// Example caller of RuckusControl: prints every event of one pass of the checks; changes nothing.
// Usage: dotnet run --project examples/RuckusExample -- <host> <port> <username> <password>
using RuckusSwitchManagementDriver.Wrapper;

// Exit codes: 2 when the argument count is not four or the port is not an int, 1 when any call
// throws, and 0 once all five calls finish.
if (args.Length != 4 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("Usage: RuckusExample <host> <port> <username> <password>");
    return 2;
}

using var control = new RuckusControl(args[0], port, args[2], args[3]);
// The handlers are attached before any call so no event of the pass is missed, and they only
// print.
control.BroadcastMessage += (_, e) => Console.WriteLine(e.Message);
control.PortLinkStateChecked += (_, e) => Console.WriteLine($"Port {e.PortLinkState.PortId}: {e.PortLinkState.PortState}");
control.PoePortChecked += (_, e) => Console.WriteLine($"PoE {e.PortData.PortId}: admin {(e.PortData.AdminState ? "on" : "off")}, {e.PortData.OperState}, {e.PortData.PowerConsumed} mW");
control.VlanPortChecked += (_, e) => Console.WriteLine($"VLAN {e.VlanPortInfo.VlanNumber}: {e.VlanPortInfo.PortId} {(e.VlanPortInfo.Tagged ? "tagged" : "untagged")}");
control.TagStatusChanged += (_, e) => Console.WriteLine($"Tag {e.PortId}: {(e.Tagged ? "tagged" : "untagged")}");

try
{
    // Each check is awaited before the next starts, so output comes grouped by check, and the
    // first exception skips the remaining checks.
    await control.Test();
    await control.CheckLinkState();
    await control.CheckPoePorts();
    await control.CheckVlanPorts();
    await control.CheckTagState();
    return 0;
}
catch (Exception e)
{
    // When there is no inner exception, the ?. gives null and the line ends in a bare space.
    Console.Error.WriteLine($"Failed: {e.Message} {e.InnerException?.Message}");
    return 1;
}
