// Stand-in for the managed switch (a device, not rebuilt): an SSH server on 127.0.0.1 that logs a
// user in with a password and plays the switch's terminal over SwitchState. Not a switch.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.Tcp;

namespace SwitchStandIn;

/// <summary>
/// Listens on 127.0.0.1; each shell gets its own mode over the one shared switch state.
/// </summary>
public sealed class SwitchServer : IDisposable, ITcpListenerFactory
{
    private readonly SshServer _server = new(SshSessionConfiguration.Default, new TraceSource("SwitchStandIn", SourceLevels.Error));

    private readonly TaskCompletionSource<int> _listening = new();

    private int _sessions;

    private SwitchServer(string username, string password)
    {
        _server.TcpListenerFactory = this;
        _server.Credentials = new SshServerCredentials(SshAlgorithms.PublicKey.ECDsaSha2Nistp256!.GenerateKeyPair());
        _server.SessionAuthenticating += (_, e) =>
        {
            if (e.AuthenticationType == SshAuthenticationType.ClientPassword && e.Username == username && e.Password == password)
                e.AuthenticationTask = Task.FromResult<ClaimsPrincipal?>(new ClaimsPrincipal(new ClaimsIdentity("password")));
        };
        _server.ChannelOpening += (_, e) => AttachShell(e.Channel);
    }

    public int Port { get; private set; }

    public SwitchState State { get; } = new();

    /// <summary>
    /// Starts listening on the port, or on a free one for 0, and returns once it listens.
    /// </summary>
    public static async Task<SwitchServer> StartAsync(int port, string username, string password)
    {
        var server = new SwitchServer(username, password);
        var accepting = server._server.AcceptSessionsAsync(port, IPAddress.Loopback);
        if (await Task.WhenAny(accepting, server._listening.Task) == accepting) await accepting;
        server.Port = await server._listening.Task;
        return server;
    }

    public void Dispose() => _server.Dispose();

    Task<TcpListener> ITcpListenerFactory.CreateTcpListenerAsync(IPAddress localIPAddress, int localPort, bool canChangePort, TraceSource trace, CancellationToken cancellation)
    {
        var listener = new TcpListener(localIPAddress, localPort);
        listener.Start();
        _listening.TrySetResult(((IPEndPoint)listener.LocalEndpoint).Port);
        return Task.FromResult(listener);
    }

    private void AttachShell(SshChannel channel)
    {
        var input = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
        channel.Closed += (_, _) => input.Writer.TryComplete();
        channel.DataReceived += (_, data) =>
        {
            channel.AdjustWindow((uint)data.Count);
            if (data.Count == 0) input.Writer.TryComplete();
            else input.Writer.TryWrite(data.ToArray());
        };
        channel.Request += (_, e) =>
        {
            e.IsAuthorized = e.RequestType is "pty-req" or "shell";
            if (e.RequestType != "shell") return;
            var number = Interlocked.Increment(ref _sessions);
            e.ResponseContinuation = _ =>
            {
                Task.Run(() => RunShellAsync(channel, input.Reader, number));
                return Task.CompletedTask;
            };
        };
    }

    /// <summary>
    /// Echoes what is typed and runs a command on each CR and each LF, strictly in order; the reply
    /// to one received buffer goes out in one piece.
    /// </summary>
    private async Task RunShellAsync(SshChannel channel, System.Threading.Channels.ChannelReader<byte[]> input, int number)
    {
        var session = new ShellSession();
        var line = new StringBuilder();
        try
        {
            await SendAsync(channel, session.Prompt);
            await foreach (var data in input.ReadAllAsync())
            {
                var reply = new StringBuilder();
                foreach (var c in Encoding.ASCII.GetString(data))
                {
                    if (c is '\r' or '\n')
                    {
                        Console.WriteLine($"[session {number}] {line}");
                        reply.Append("\r\n").Append(State.Execute(session, line.ToString())).Append(session.Prompt);
                        line.Clear();
                    }
                    else if (!char.IsControl(c))
                    {
                        line.Append(c);
                        reply.Append(c);
                    }
                }

                await SendAsync(channel, reply.ToString());
            }
        }
        catch (Exception e) when (e is SshChannelException or ObjectDisposedException or SshConnectionException)
        {
            // The client went away.
        }
    }

    private static Task SendAsync(SshChannel channel, string text) =>
        channel.SendAsync(Microsoft.DevTunnels.Ssh.Buffer.From(Encoding.ASCII.GetBytes(text)), CancellationToken.None);
}
