// A stand-in for the core daemon `beam-cored`, which is not in this repo. It speaks the core's
// protocol (one JSON object per line on stdin and stdout), keeps its state in the data folder and
// has no network and no peers. Diagnostics go to stderr; stdout carries protocol lines only.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BeamCored;

public static class Program
{
    public static int Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var wire = new Wire(Console.OpenStandardOutput());
        if (Option("--data-dir") is not { Length: > 0 } dataDir)
        {
            Console.Error.WriteLine("usage: beam-cored --data-dir <dir> --key-store os [--key-file F] [--bind B] [--reset-identity] [--reset-keep-devices]");
            return 64;
        }
        Store store;
        try { store = Store.Open(dataDir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            wire.Send(new JsonObject { ["t"] = "fatal", ["error"] = Core.Error("io", $"the state in {dataDir} cannot be used: {e.Message}") });
            return 2;
        }
        // A reset asked for on the command line happens before ready. There are no trusted
        // devices, so --reset-keep-devices has nothing to keep; --key-file is not used either.
        var reset = args.Contains("--reset-identity");
        if (reset && !store.Created) store.NewIdentity();
        // The stand-in keeps its keys in state.json whatever --key-store asks for, so its store is "file".
        var core = new Core(store, wire, "file", Option("--bind"));
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c =>
        {
            c.Cancel = true;
            core.Exit();
        });
        wire.Send(new JsonObject
        {
            ["t"] = "ready", ["protocol_min"] = 1, ["protocol_max"] = 1,
            ["identity_created"] = store.Created, ["identity_reset"] = reset, ["status"] = core.Status(),
        });
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        while (input.ReadLine() is { } line)
            if (line.Trim().Length > 0) core.Handle(line);
        // stdin is closed: the client is gone.
        return 0;
    }
}

/// <summary>Writes one JSON line per message and flushes it.</summary>
public sealed class Wire(Stream output)
{
    private static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly Lock _gate = new();

    public void Send(JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString(Options) + "\n");
        lock (_gate)
        {
            try
            {
                output.Write(bytes);
                output.Flush();
            }
            // Nobody reads stdout any more, so nobody is served.
            catch (IOException) { Environment.Exit(0); }
        }
    }
}
