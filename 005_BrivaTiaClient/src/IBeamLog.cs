namespace BrivaTia.Client;

/// <summary>A sink for log lines.</summary>
public interface IBeamLog
{
    /// <summary>
    /// Takes one line per call; the sink decides where it goes.
    /// </summary>
    void Write(string line);
}
