using RuckusSwitchManagementDriver.Wrapper;
using SwitchStandIn;

namespace RuckusSwitchManagementDriver.Tests;

/// <summary>
/// Starts a fresh switch stand-in on a free loopback port and joins a RuckusControl to it.
/// </summary>
public sealed class StandInSwitch : IDisposable
{
    public const string Username = "admin";

    public const string Password = "secret";

    private StandInSwitch(SwitchServer server)
    {
        Server = server;
        Control = new RuckusControl("127.0.0.1", server.Port, Username, Password);
    }

    public RuckusControl Control { get; }

    public SwitchServer Server { get; }

    public static async Task<StandInSwitch> StartAsync() => new(await SwitchServer.StartAsync(0, Username, Password));

    public void Dispose()
    {
        Control.Dispose();
        Server.Dispose();
    }
}
