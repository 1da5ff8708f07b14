/*
 * Event data carrying a single text message, settable after construction.
 */
namespace RuckusAviatorWrapper.Helpers;

public class MessageEventArgs : EventArgs
{
    public MessageEventArgs(string message)
    {
        Message = message;
    }

    public string Message { get; set; }
}
