/*
 * Maps the exact words Disable, Up and Down to PortState; any other text, including different
 * casing, throws ArgumentOutOfRangeException.
 */
using System;

namespace RuckusSwitchManagementDriver.Commands;

public enum PortState {
    Disable, Up, Down
}
public static class PortStateHelpers 
{
    public static PortState ToPortState(this string value)
    {
        return value switch
        {
            "Disable" => PortState.Disable,
            "Up" => PortState.Up,
            "Down" => PortState.Down,
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Invalid port state")
        };
    }
}
