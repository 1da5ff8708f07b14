/*
 * Wraps an open SSH shell stream with line-based and sequence-based reads and raw writes for
 * talking to the switch CLI. The line readers collect output until a line matches, and throw
 * TimeoutException once the deadline passes. ReadUntilSequence builds the output byte by byte
 * instead, so it can stop at text that has no line ending. Verify sends an empty line and waits
 * for the "Switch>" prompt.
 */
using System.Text;
using Renci.SshNet;
using Serilog;

namespace RuckusSwitchManagementDriver.Transport;

public class CommandContext
{
    private readonly ShellStream _stream;

    public CommandContext(ShellStream stream)
    {
        _stream = stream;
    }

    public void Close()
    {
        _stream.Close();
    }

    public string ReadAll()
    {
        return _stream.Read();
    }

    public string ReadLine(TimeSpan timeout)
    {
        return _stream.ReadLine(timeout);
    }

    /// <summary>
    /// Returns every line read so far, including the matching one, each followed by a newline. A
    /// null line from a read adds only a newline. Each read may itself wait up to the full timeout,
    /// so the loop can end somewhat after the deadline.
    /// </summary>
    public string ReadUntilLineContains(string expected, TimeSpan timeout)
    {
        var total = new StringBuilder();
        var until = DateTime.Now + timeout;
        while (DateTime.Now < until)
        {
            var line = _stream.ReadLine(timeout);
            total.AppendLine(line);
            if (line is not null && line.Contains(expected)) return total.ToString();
        }

        throw new TimeoutException();
    }

    /// <summary>
    /// Works like ReadUntilLineContains, but a line matches only when the expected text ends it, as
    /// a prompt such as "Switch&gt;" would.
    /// </summary>
    public string ReadUntilLineEndsWith(string expected, TimeSpan timeout)
    {
        var total = new StringBuilder();
        var until = DateTime.Now + timeout;
        while (DateTime.Now < until)
        {
            var line = _stream.ReadLine(timeout);
            total.AppendLine(line);
            if (line is not null && line.EndsWith(expected)) return total.ToString();
        }

        throw new TimeoutException();
    }

    /// <summary>
    /// Matches against all the text read so far, so the expected sequence may span lines. For
    /// "Switch#", the call returns as soon as the "#" byte arrives after "Switch".
    /// </summary>
    public async Task<string> ReadUntilSequence(string expected, TimeSpan timeout)
    {
        var timeoutTask = Task.Delay(timeout);
        var lines = new StringBuilder();

        // Reads one byte at a time, so the check after each byte sees a match as soon as its last
        // byte arrives and consumes nothing beyond it.
        var buffer = new byte[1];

        var readTask = Task.Run(async () =>
        {
            while (!timeoutTask.IsCompleted)
            {
                // Reads only bytes already received, so no read is left waiting after a timeout.
                if (!_stream.DataAvailable)
                {
                    await Task.Delay(10);
                    continue;
                }

                var totalBytesRead = await _stream.ReadAsync(buffer.AsMemory(0, 1));
                if (totalBytesRead != 0)
                {
                    lines.Append(Encoding.UTF8.GetString(buffer));
                    if (lines.ToString().EndsWith(expected)) return lines.ToString();
                }
            }

            return "";
        });

        var task = await Task.WhenAny(readTask, timeoutTask);
        // On timeout the read task stops at its next check without reading the next command's output.
        if (task != timeoutTask) return await readTask;

        Log.Information("Timout task completed");
        throw new TimeoutException();
    }

    /// <summary>
    /// Returns false instead of throwing when the write fails or the prompt does not appear within
    /// five seconds, so the caller can decide to reconnect.
    /// </summary>
    public bool Verify()
    {
        try
        {
            _stream.WriteLine("");
            ReadUntilLineEndsWith("Switch>", TimeSpan.FromSeconds(5));
        }
        catch
        {
            return false;
        }

        return true;
    }

    public void Write(string command)
    {
        _stream.Write(command);
    }

    public void WriteLine(string command)
    {
        // Appends CR LF to submit the command, whereas Write sends the text unchanged.
        _stream.Write(command + "\r\n");
    }
}
