namespace BrivaTia.Client;

/// <summary>An error as the core reports it: its wire code and a message for people.</summary>
public sealed record BeamError(string Code, string Message)
{
    /// <summary>The file the error is about, when it is about one.</summary>
    public string? Path { get; init; }

    public override string ToString() => $"{Code}: {Message}";
}
