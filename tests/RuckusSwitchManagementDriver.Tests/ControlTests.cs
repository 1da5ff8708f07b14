using System.Reflection;
using RuckusSwitchManagementDriver.Commands;
using RuckusSwitchManagementDriver.Transport;
using RuckusSwitchManagementDriver.Wrapper.Models;
using SwitchStandIn;

namespace RuckusSwitchManagementDriver.Tests;

/// <summary>
/// One test a job, through RuckusControl and SshContext against a fresh stand-in.
/// </summary>
public class ControlTests
{
    private static readonly PortId Port1 = new(1, 1, 1);

    [Fact]
    public async Task Session_ReusesOneStream_AndRefusesWrongPassword()
    {
        using var sw = await StandInSwitch.StartAsync();
        await sw.Control.Test();

        var context = new SshContext("127.0.0.1", sw.Server.Port, StandInSwitch.Username, StandInSwitch.Password);
        await context.ExecuteCommand(new TestCommand());
        await context.ExecuteCommand(new TestCommand());
        // Two commands on one context must share a single stream, since StreamsCreated counts
        // every stream the context opens.
        Assert.Equal(1, context.StreamsCreated);

        var wrong = new Wrapper.RuckusControl("127.0.0.1", sw.Server.Port, StandInSwitch.Username, "wrong");
        await Assert.ThrowsAsync<InvalidOperationException>(wrong.Test);
    }

    [Fact]
    public async Task Session_ReconnectsWhenTheSwitchStopsAnswering()
    {
        using var sw = await StandInSwitch.StartAsync();
        var context = new SshContext("127.0.0.1", sw.Server.Port, StandInSwitch.Username, StandInSwitch.Password);
        await context.ExecuteCommand(new TestCommand());
        // Disposing the server drops the live session, so the stream the context still holds is
        // dead when the next command runs.
        sw.Server.Dispose();

        using var restarted = await SwitchServer.StartAsync(sw.Server.Port, StandInSwitch.Username, StandInSwitch.Password);
        await context.ExecuteCommand(new TestCommand());
        // A count of 2 shows the context opened a new stream to the restarted server instead of
        // failing on the dead one.
        Assert.Equal(2, context.StreamsCreated);
    }

    [Fact]
    public async Task Session_AReadThatTimesOutTakesNothingOfTheNextReply()
    {
        using var sw = await StandInSwitch.StartAsync();

        // The first read waits for "Switch#" while the session shows "Switch>", so it times out.
        // The reply to "enable" is the echoed word, CRLF, then "Switch#". StartsWith fails if
        // anything left over from the timed-out read comes first.
        Assert.StartsWith("enable\r\nSwitch#", await sw.Control.ExecuteCommand(new TimeoutThenEnable()));
    }

    [Fact]
    public async Task Session_ClosesAfterIdleTime_AndOpensANewOne()
    {
        using var sw = await StandInSwitch.StartAsync();
        var context = new SshContext("127.0.0.1", sw.Server.Port, StandInSwitch.Username, StandInSwitch.Password);
        await context.ExecuteCommand(new TestCommand());

        // Stands in for 300 idle seconds; the context's own timer closes the session.
        var type = typeof(SshContext);
        // 301 seconds keeps the gap past the 300-second limit whether the timer compares with > or
        // >=. If the private fields are renamed, GetField returns null and the call throws
        // NullReferenceException.
        type.GetField("_lastCommandTime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(context, DateTime.Now.AddSeconds(-301));
        // The client is dropped last, once the close is complete.
        var client = type.GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The timer runs on its own schedule, so the loop polls every 100 ms for up to 15 s, and
        // the assertion below fails if that time runs out first.
        var until = DateTime.Now.AddSeconds(15);
        while (client.GetValue(context) is not null && DateTime.Now < until) await Task.Delay(100);
        Assert.Null(client.GetValue(context));

        await context.ExecuteCommand(new TestCommand());
        // The second stream shows that the next command after the idle close opened a fresh
        // session.
        Assert.Equal(2, context.StreamsCreated);
    }

    [Fact]
    public async Task CheckLinkState_RaisesOneEventPerPort()
    {
        using var sw = await StandInSwitch.StartAsync();
        var states = new List<PortLinkState>();
        sw.Control.PortLinkStateChecked += (_, e) => states.Add(e.PortLinkState);

        await sw.Control.CheckLinkState();

        // 28 is the 24 module-1 ports plus the 4 uplinks on module 2.
        Assert.Equal(28, states.Count);
        Assert.Equal(PortState.Up, states.Single(s => s.PortId == Port1).PortState);
        Assert.Equal(PortState.Down, states.Single(s => s.PortId == new PortId(1, 1, 10)).PortState);
    }

    [Fact]
    public async Task CheckPoePorts_RaisesOneEventPerPoePort_AndFreeIsCapacityLessAllocated()
    {
        using var sw = await StandInSwitch.StartAsync();
        var ports = new List<PortInlinePowerInfo>();
        sw.Control.PoePortChecked += (_, e) => ports.Add(e.PortData);

        await sw.Control.CheckPoePorts();
        var info = await sw.Control.GetPoeInfo();

        // Only module-1 ports have PoE, so the 4 uplinks raise no PoE event.
        Assert.Equal(24, ports.Count);
        var port1 = ports.Single(p => p.PortId == Port1);
        Assert.Equal(PoeState.On, port1.OperState);
        Assert.True(port1.PowerConsumed > 0);
        Assert.Equal(PoeState.NonPd, ports.Single(p => p.PortId == new PortId(1, 1, 5)).OperState);
        Assert.Equal(info.Capacity - info.Ports.Sum(p => p.PowerAllocated), info.Free);
    }

    [Fact]
    public async Task CheckVlanPorts_AtStartEveryPortIsUntaggedInVlan1()
    {
        using var sw = await StandInSwitch.StartAsync();
        var ports = new List<VlanPortInfo>();
        sw.Control.VlanPortChecked += (_, e) => ports.Add(e.VlanPortInfo);

        await sw.Control.CheckVlanPorts();
        var info = await sw.Control.GetVlanInfo();

        Assert.Equal(28, ports.Count);
        Assert.All(ports, p => Assert.True(p.VlanNumber == 1 && !p.Tagged));
        var vlan1 = Assert.Single(info.Vlans);
        Assert.Equal("DEFAULT-VLAN", vlan1.Name);
        // 1/1/13 sits on the second 12-port continuation line for module 1, and 1/2/4 is on the
        // module-2 line, so both kinds of follow-on line must parse.
        Assert.Contains(vlan1.Ports, p => p.PortId == new PortId(1, 1, 13));
        Assert.Contains(vlan1.Ports, p => p.PortId == new PortId(1, 2, 4));
    }

    [Fact]
    public async Task CheckTagState_IsTrueForAPortTaggedInAnyVlan()
    {
        using var sw = await StandInSwitch.StartAsync();
        await sw.Control.ConfigureVlanPort(new PortId(1, 1, 7), 20, true, false);
        var tags = new Dictionary<PortId, bool>();
        // Dictionary.Add throws on a second event for the same port, so this also checks that the
        // check raises one event per port.
        sw.Control.TagStatusChanged += (_, e) => tags.Add(e.PortId, e.Tagged);

        await sw.Control.CheckTagState();

        Assert.Equal(28, tags.Count);
        Assert.True(tags[new PortId(1, 1, 7)]);
        Assert.False(tags[new PortId(1, 1, 8)]);
    }

    [Fact]
    public async Task ConfigurePortLinkState_DisablesAndEnablesAPort()
    {
        using var sw = await StandInSwitch.StartAsync();
        var port = new PortId(1, 1, 2);
        var states = new List<PortState>();
        sw.Control.PortLinkStateChecked += (_, e) => states.Add(e.PortLinkState.PortState);

        await sw.Control.ConfigurePortLinkState(port, false);
        Assert.Equal(PortState.Disable, (await sw.Control.GetPortLinkStates()).Single(p => p.PortId == port).PortState);
        await sw.Control.ConfigurePortLinkState(port, true);

        // Exactly two events are expected, one from each configure call, so GetPortLinkStates in
        // between must raise none. 1/1/2 has a device, so re-enabling it brings it Up.
        Assert.Equal([PortState.Disable, PortState.Up], states);
    }

    [Fact]
    public async Task ConfigurePoePort_TurnsPoeOff_AndRefusesAPortWithoutPoe()
    {
        using var sw = await StandInSwitch.StartAsync();
        var before = await sw.Control.GetPoeInfo();
        var ports = new List<PortInlinePowerInfo>();
        sw.Control.PoePortChecked += (_, e) => ports.Add(e.PortData);

        await sw.Control.ConfigurePoePort(Port1, false);

        // Exactly one PoePortChecked event is expected, and it must carry the new off admin state.
        Assert.False(Assert.Single(ports).AdminState);
        // Turning off 1/1/1 stops it powering, which gives its 30000 mW back to the free figure.
        Assert.True((await sw.Control.GetPoeInfo()).Free > before.Free);
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => sw.Control.ConfigurePoePort(new PortId(1, 2, 1), false));
        // 1/2/1 has no PoE, and the test expects the refusal as InvalidOperationException with
        // exactly this message.
        Assert.Equal("Port not found", e.Message);
    }

    [Fact]
    public async Task ConfigureVlanPort_AddsTagged_AddsUntaggedAlone_AndRemoves()
    {
        using var sw = await StandInSwitch.StartAsync();
        var port = new PortId(1, 1, 9);
        var checkedPorts = new List<VlanPortInfo>();
        var removed = new List<VlanPortRemovedEventArgs>();
        sw.Control.VlanPortChecked += (_, e) => checkedPorts.Add(e.VlanPortInfo);
        sw.Control.VlanPortRemoved += (_, e) => removed.Add(e);

        await sw.Control.ConfigureVlanPort(port, 20, true, false);
        Assert.True(Assert.Single(checkedPorts).Tagged);

        await sw.Control.ConfigureVlanPort(port, 30, false, false);
        var memberships = (await sw.Control.GetVlanInfo()).Vlans.SelectMany(v => v.Ports).Where(p => p.PortId == port);
        Assert.Equal(30u, Assert.Single(memberships).VlanNumber);

        await sw.Control.ConfigureVlanPort(port, 30, false, true);
        // VlanId is compared with an int here, while VlanNumber on the membership is a uint (30u).
        Assert.Equal(30, Assert.Single(removed).VlanId);
        // After removal, 1/1/9 must be in no VLAN, not even back in DEFAULT-VLAN.
        Assert.DoesNotContain((await sw.Control.GetVlanInfo()).Vlans.SelectMany(v => v.Ports), p => p.PortId == port);
    }

    [Fact]
    public async Task ClearPortVlansNoEvents_LeavesThePortInNoVlan()
    {
        using var sw = await StandInSwitch.StartAsync();
        var port = new PortId(1, 1, 4);
        var events = 0;
        sw.Control.BroadcastMessage += (_, _) => events++;
        sw.Control.VlanPortChecked += (_, _) => events++;

        // 1/1/4 starts untagged in DEFAULT-VLAN, so clearing it must take it out of VLAN 1 as
        // well.
        await sw.Control.ClearPortVlansNoEvents(port);

        var vlans = await sw.Control.ExecuteCommand(new ShowVlanCommand());
        Assert.DoesNotContain(vlans.Vlans.SelectMany(v => v.Ports), p => p.PortId == port);
        // The counter covers both the clear and the ShowVlanCommand read, so neither may raise a
        // message or VLAN event.
        Assert.Equal(0, events);
    }

    [Fact]
    public async Task SaveCommand_WritesTheRunningConfiguration()
    {
        using var sw = await StandInSwitch.StartAsync();
        await sw.Control.ConfigureVlanPort(new PortId(1, 1, 7), 20, true, false);
        Assert.DoesNotContain("PORT-VLAN 20", sw.Server.State.SavedConfiguration);

        await sw.Control.ExecuteCommand(new SaveCommand());

        Assert.Contains("PORT-VLAN 20", sw.Server.State.SavedConfiguration);
    }

    [Fact]
    public async Task RunPolling_DeliversEveryCheckAndMessage()
    {
        using var sw = await StandInSwitch.StartAsync();
        var messages = new List<string>();
        // Index 0 counts link events, 1 PoE events and 2 tag events.
        var counts = new int[3];
        var done = new TaskCompletionSource();
        // The lock is there because the handlers may run on another thread than the test.
        sw.Control.BroadcastMessage += (_, e) => { lock (messages) messages.Add(e.Message); };
        sw.Control.PortLinkStateChecked += (_, _) => Interlocked.Increment(ref counts[0]);
        sw.Control.PoePortChecked += (_, _) => Interlocked.Increment(ref counts[1]);
        sw.Control.TagStatusChanged += (_, _) => Interlocked.Increment(ref counts[2]);
        var vlanEvents = 0;
        // The VLAN check is last in the message order asserted below, so its 28th event means the
        // other three checks have already delivered all of theirs.
        sw.Control.VlanPortChecked += (_, _) => { if (Interlocked.Increment(ref vlanEvents) == 28) done.SetResult(); };

        sw.Control.RunPolling();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal([28, 24, 28], counts);
        // The polling order, with tag before VLAN, differs from the order the example program
        // calls the checks in, and the exact list also means no second pass has begun.
        Assert.Equal(["Checking link state", "Checking POE ports", "Checking tag state", "Checking VLAN ports"], messages);
    }

    [Fact]
    public async Task RunPolling_StopsRetryingOnceDisposed()
    {
        using var sw = await StandInSwitch.StartAsync();
        // With the wrong password every attempt fails, so polling keeps retrying, and each
        // BroadcastMessage counts as one sign of activity.
        var control = new Wrapper.RuckusControl("127.0.0.1", sw.Server.Port, StandInSwitch.Username, "wrong");
        var attempts = 0;
        control.BroadcastMessage += (_, _) => Interlocked.Increment(ref attempts);

        control.RunPolling();
        await Task.Delay(1500);
        control.Dispose();
        // The 200 ms pause lets an attempt already in flight finish its messages before the count
        // is taken.
        await Task.Delay(200);
        var seen = attempts;
        await Task.Delay(2500);

        Assert.True(seen > 0);
        // Any message in the following 2.5 s would mean a retry still ran after Dispose.
        Assert.Equal(seen, attempts);
    }

    [Fact]
    public async Task AviatorWrapper_ConfiguresAnUntaggedPort()
    {
        using var sw = await StandInSwitch.StartAsync();
        using var control = new RuckusAviatorWrapper.RuckusControl("127.0.0.1", sw.Server.Port, StandInSwitch.Username, StandInSwitch.Password);
        var port = new PortId(1, 1, 3);
        var ports = new List<VlanPortInfo>();

        await control.ConfigureVlanPort(port, 40, false, false);
        control.VlanPortChecked += (_, e) => ports.Add(e.VlanPortInfo);
        await control.CheckVlanPorts();

        var membership = Assert.Single(ports, p => p.PortId == port);
        Assert.Equal(40u, membership.VlanNumber);
        Assert.False(membership.Tagged);
    }

    /// <summary>
    /// Waits for a prompt that never comes, then returns what the switch answers to "enable".
    /// </summary>
    private class TimeoutThenEnable : ICommand<string>
    {
        public async Task<string> ExecuteAsync(CommandContext context)
        {
            // The session is at "Switch>" here, so this read must throw after 300 ms, and
            // Assert.ThrowsAsync fails the test if it returns instead.
            await Assert.ThrowsAsync<TimeoutException>(() => context.ReadUntilSequence("Switch#", TimeSpan.FromMilliseconds(300)));
            context.WriteLine("enable");
            var reply = await context.ReadUntilSequence("Switch#", TimeSpan.FromSeconds(5));
            // Returns the session to user mode, the state the timed-out read showed it was in when
            // the command started.
            context.WriteLine("exit");
            await context.ReadUntilSequence("Switch>", TimeSpan.FromSeconds(5));
            return reply;
        }
    }
}
