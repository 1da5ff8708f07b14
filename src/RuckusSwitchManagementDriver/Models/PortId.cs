/*
 * Identifies a switch port by stack, module and port number, with value equality over all three
 * and the text form stack/module/port. Commands splice that text into interface ethernet lines and
 * prompt waits; for example, new PortId(1, 2, 3) prints 1/2/3.
 */
namespace RuckusSwitchManagementDriver.Models;

public struct PortId : IEquatable<PortId>
{
    public PortId(int stackId, int moduleId, int port)
    {
        ModuleId = moduleId;
        Port = port;
        StackId = stackId;
    }

    public int ModuleId { get; }
    public int Port { get; }
    public int StackId { get; }
    
    public static bool operator ==(PortId left, PortId right) => left.Equals(right);
    public static bool operator !=(PortId left, PortId right) => !left.Equals(right);

    public bool Equals(PortId other) => ModuleId == other.ModuleId &&
                                        Port == other.Port &&
                                        StackId == other.StackId;

    public override bool Equals(object? obj)
    {
        if (obj is not PortId p) return false;
        return Equals(p);
    }

    public override int GetHashCode() => HashCode.Combine(ModuleId, Port, StackId);

    public override string ToString()
    {
        return $"{StackId}/{ModuleId}/{Port}";
    }
    
}
