/*
 * Identifies a switch port by stack, module and port number. Equality, hashing and the == and !=
 * operators all compare the three parts together, so PortId values can serve as dictionary keys
 * and be matched in port lookups.
 */
namespace RuckusSwitchManagementDriver;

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

    public static bool operator ==(PortId left, PortId right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(PortId left, PortId right)
    {
        return !left.Equals(right);
    }

    public bool Equals(PortId other)
    {
        return ModuleId == other.ModuleId && Port == other.Port && StackId == other.StackId;
    }

    public override bool Equals(object? obj)
    {
        return obj is PortId other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(ModuleId, Port, StackId);
    }

    /// <summary>
    /// Formats the port as stack/module/port; for example, new PortId(1, 2, 3) gives "1/2/3".
    /// </summary>
    public override string ToString()
    {
        return $"{StackId}/{ModuleId}/{Port}";
    }
}
