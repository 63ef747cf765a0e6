namespace BrivaTia.Client;

/// <summary>A failed call, carrying the core's error.</summary>
public class BeamException : Exception
{
    public BeamException(BeamError error) : base(error.Message) => Error = error;

    public BeamException(string code, string message) : this(new BeamError(code, message)) { }

    public BeamError Error { get; }

    public string Code => Error.Code;
}

/// <summary>The core's ready line is unusable: its protocol range is missing or misses the client's.</summary>
public sealed class InvalidCoreReadyException(string message)
    : BeamException(ErrorCodes.VersionUnsupported, message);
