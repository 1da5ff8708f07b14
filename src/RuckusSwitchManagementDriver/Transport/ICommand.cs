namespace RuckusSwitchManagementDriver.Transport
{
    /// <summary>
    /// Similar concept to the HTTP request objects in ASP.NET, your interaction with the switch is through composing about of "CommandContext" objects and then framework and context handle actually interacting with the switch 
    /// without you having to manage the underlying transport or ssh session yourself
    /// </summary>
    public interface ICommand
    {
        Task ExecuteAsync(CommandContext context);
    }
    
    
    /// <summary>
    /// Command that produces a parsed result of type T from the switch output.
    /// </summary>
    public interface ICommand<T>
    {
        Task<T> ExecuteAsync(CommandContext context);
    }
}
