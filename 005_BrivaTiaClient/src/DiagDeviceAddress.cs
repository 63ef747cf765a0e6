/*
 * Immutable record pairing an address string with its kind, both defaulting to empty.
 */
namespace BrivaTia.Client;

public sealed record DiagDeviceAddress
{
    public string Address { get; init; } = "";
    public string Kind { get; init; } = "";
}
