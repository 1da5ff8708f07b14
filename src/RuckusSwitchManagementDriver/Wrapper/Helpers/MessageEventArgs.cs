/*
 * Carries the progress text that RuckusControl broadcasts before each operation.
 */
namespace RuckusSwitchManagementDriver.Wrapper.Helpers
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }
}
