namespace BrivaTia.Client;

/// <summary>
/// An error as the core reports it: its wire code and a message for people. A class, not a
/// record: each report is a new error, so a repeat of the same failure still counts as a change.
/// </summary>
public sealed class BeamError(string code, string message)
{
    public string Code { get; } = code;
    public string Message { get; } = message;

    /// <summary>The file the error is about, when it is about one.</summary>
    public string? Path { get; init; }

    public override string ToString() => $"{Code}: {Message}";
}
