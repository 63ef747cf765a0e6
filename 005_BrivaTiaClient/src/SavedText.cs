/*
 * Immutable record holding two strings, Path and SavedAs, both empty by default.
 */
namespace BrivaTia.Client;

public sealed record SavedText
{
    public string Path { get; init; } = "";
    public string SavedAs { get; init; } = "";
}
