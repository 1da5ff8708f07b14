// Stand-in for the managed switch (a device, not rebuilt): starts SwitchServer on 127.0.0.1.
// Usage: dotnet run --project stubs/SwitchStandIn -- <port> <username> <password>
using SwitchStandIn;

if (args.Length != 3 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: SwitchStandIn <port> <username> <password>");
    return 2;
}

using var server = await SwitchServer.StartAsync(port, args[1], args[2]);
Console.WriteLine($"Switch stand-in listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
return 0;
