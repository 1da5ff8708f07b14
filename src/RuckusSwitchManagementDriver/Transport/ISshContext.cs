/*
 * Runs a command on a switch session, with or without a typed result.
 */
namespace RuckusSwitchManagementDriver.Transport;

public interface ISshContext
{
    Task<T> ExecuteCommand<T>(ICommand<T> command);

    Task ExecuteCommand(ICommand command);
}
