/*
 * Keeps one SSH shell connection to a switch and runs commands on it one at a time. Each call
 * takes a lock and checks the cached stream with a prompt round trip. If that check fails, it
 * rebuilds the client and stream, then hands a CommandContext to the command. A timer closes the
 * connection after more than 300 seconds without a command, unless a command is running, so the
 * next call reconnects. Every command failure reaches the caller as an InvalidOperationException
 * that wraps the cause.
 */
using Renci.SshNet;
using Serilog;

namespace RuckusSwitchManagementDriver.Transport;

public class SshContext : ISshContext
{
    private CancellationTokenSource _cancellationTokenSource = new();

    private SshClient? _client;

    private DateTime _lastCommandTime = DateTime.MinValue;

    private object _lockObject = new();

    private ILogger _logger = Log.ForContext<SshContext>();

    /// <summary>
    /// Fires first after five seconds and then every five seconds, calling KillStaleConnection.
    /// </summary>
    private Timer _killStaleConnectionTimer;

    private ShellStream? _stream;

    public SshContext(string hostname, int port, string username, string password)
    {
        Hostname = hostname;
        Password = password;
        Port = port;
        Username = username;
        _killStaleConnectionTimer = new Timer(KillStaleConnection, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    ~SshContext()
    {
        _killStaleConnectionTimer.Dispose();
        _stream?.Dispose();
    }

    /// <summary>
    /// Counts every new SSH connection, both the first one and reconnects after a failed check or
    /// an idle close.
    /// </summary>
    public int StreamsCreated { get; private set; }

    private string Hostname { get; set; }

    private string Password { get; set; }

    private int Port { get; set; }

    private string Username { get; set; }

    /// <summary>
    /// Set while a command runs, so the idle timer leaves the connection in place.
    /// </summary>
    private bool isRunning;
    public Task<T> ExecuteCommand<T>(ICommand<T> command)
    {
        isRunning = true;
        return Task.Run(async () =>
        {
            try
            {
                // Serializes commands on the shared stream. The command is waited on with Result
                // because await is not allowed inside a lock body.
                lock (_lockObject)
                {
                    var verifiedContext = GetVerifiedContext();
                    return command.ExecuteAsync(verifiedContext).Result;
                }
            }
            catch (Exception e)
            {
                // Any failure, including a failed connect or a failed prompt check, reaches the
                // caller as this type, with the caught exception as its inner exception.
                throw new InvalidOperationException("Failed to execute command", e);
            }
            finally
            {
                isRunning = false;
            }

        });
    }

    public Task ExecuteCommand(ICommand command)
    {
        isRunning = true;
        return Task.Run(async () =>
        {
            try
            {
                lock (_lockObject)
                {
                    var verifiedContext = GetVerifiedContext();
                    command.ExecuteAsync(verifiedContext).Wait();
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Failed to execute command", e);
            }
            finally
            {
                isRunning = false;
            }

        });
    }

    /// <summary>
    /// Updates the idle clock first, so the timer does not close a connection this call is about to
    /// use.
    /// </summary>
    private CommandContext GetVerifiedContext()
    {
        _lastCommandTime = DateTime.Now;
        if (_stream is not null)
        {
            var commandContext = new CommandContext(_stream);
            // A dropped or stale shell fails this check. Stream and client are then both
            // discarded, so the block below reconnects.
            if (!commandContext.Verify())
            {
                _stream?.Dispose();
                _stream = null;

                _client?.Dispose();
                _client = null;
            }
        }

        if (_stream is null)
        {
            StreamsCreated++;
            _client = new SshClient(Hostname, Port, Username, Password);
            _client.Connect();
            // Opens an SSH.NET shell of 80 columns by 24 rows and 800 by 600 pixels, with a
            // 1024-byte buffer.
            _stream = _client.CreateShellStream("xterm", 80, 24, 800, 600, 1024);
        }

        var context = new CommandContext(_stream);
        // A fresh connection must also show the prompt. Otherwise it is torn down and the command
        // fails, rather than running on a shell in an unknown state.
        if (!context.Verify())
        {
            _stream?.Dispose();
            _stream = null;

            _client?.Dispose();
            _client = null;

            throw new InvalidOperationException("Stream is not verified");
        }

        return context;
    }

    private void KillStaleConnection(object? state)
    {
        if (_stream is null) return;
        if (isRunning) return;
        // A tick 301 seconds after the last command closes the connection; a tick at exactly 300
        // seconds does not.
        if ((DateTime.Now - _lastCommandTime).TotalSeconds <= 300) return;

        _logger.Information("Killing stale connection");
        _stream.Dispose();
        _stream = null;

        _client?.Dispose();
        _client = null;
    }
}
