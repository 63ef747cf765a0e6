/*
 * Immutable record of a code and severity, both defaulting to empty, plus an optional subject.
 */
namespace BrivaTia.Client;

public sealed record DiagReason
{
    public string Code { get; init; } = "";
    public string Severity { get; init; } = "";
    public string? Subject { get; init; }
}
