/*
 * Tests the client's daemon wiring without a real core: how launch options resolve the core binary
 * and data folder, and how DaemonClient handles a handshake outside its protocol, a crash while
 * the key store is waiting, and error answers. ScriptedHost plays the core over anonymous pipes.
 * Each Start hands out a Process that writes one scripted ready line and then answers every JSON
 * request line with a not_found error built from the method name. Crash and Kill end a process the
 * way a crash or a stop would, and Started keeps every process so a test can check how it ended.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using BrivaTia.Client;
using BrivaTia.Client.Daemon;
using BrivaTia.Client.Local;

namespace BrivaTia.Tests;

public class ClientWireTests
{
    [Fact]
    public void DaemonLaunchResolvesTheCoreAndItsDataFolder()
    {
        // With no arguments the binary is looked for in the app folder and the data folder is the
        // given default.
        var plain = DaemonLaunch.Resolve([], "/opt/app", "/home/u/.local/share/BrivaTia/core");
        Assert.Equal(Path.Combine("/opt/app", DaemonLaunch.BinaryName), plain.FileName);
        Assert.Equal("/home/u/.local/share/BrivaTia/core", plain.DataDir);

        // Option names match regardless of case (--CORE), the unknown --fake is skipped, and a
        // trailing --core with no value leaves the earlier path in place.
        var given = DaemonLaunch.Resolve(["--fake", "--CORE", "/tmp/c/beam-cored", "--data-dir", "/tmp/d", "--core"], "/opt/app", "/x");
        Assert.Equal("/tmp/c/beam-cored", given.FileName);
        Assert.Equal("/tmp/d", given.DataDir);
        // The arguments passed to the core carry the data folder and also ask for the os key
        // store.
        Assert.Equal(["--data-dir", "/tmp/d", "--key-store", "os"], given.Arguments());
    }

    [Fact]
    public async Task AReadyLineOutsideProtocolOneFailsTheStart()
    {
        // The core offers only protocols 2 to 3, which does not include protocol 1.
        using var host = new ScriptedHost("""{"t":"ready","protocol_min":2,"protocol_max":3}""");
        var client = new DaemonClient(host, new DaemonClientOptions { RestartDelays = [] });
        var e = await Assert.ThrowsAnyAsync<BeamException>(() => client.StartAsync());
        Assert.Equal(ErrorCodes.VersionUnsupported, e.Code);
        Assert.Equal(CoreState.Failed, client.State);
        // Starting again ends the core that failed the check rather than leaving it running.
        await Assert.ThrowsAnyAsync<BeamException>(() => client.StartAsync());
        Assert.True(host.Started[0].Exited.IsCompleted);
        await client.DisposeAsync();
    }

    [Fact]
    public async Task ARestartThatWaitsTooLongForTheKeyStoreFails()
    {
        // Lines are used in order, one per start: the first start gets the ready line, and the
        // restart after the crash gets only the key_store_waiting event and never a ready line.
        using var host = new ScriptedHost("""{"t":"ready","protocol_min":1,"protocol_max":1}""",
            """{"t":"evt","event":"key_store_waiting","data":{}}""");
        // KeyStoreTimeout of 100 ms bounds how long the restarted core may wait for the key store
        // before the client gives up.
        var client = new DaemonClient(host, new DaemonClientOptions { RestartDelays = [], KeyStoreTimeout = TimeSpan.FromMilliseconds(100) });
        await client.StartAsync();
        // Crash closes the answer pipe and reports exit code 1 without being asked, which is what
        // leads to the restart.
        host.Started[0].Crash();
        await FakeBeamServiceTests.Until(() => client.State == CoreState.Failed);
        Assert.Equal(ErrorCodes.KeyStoreUnavailable, client.Error?.Code);
        await client.DisposeAsync();
    }

    [Fact]
    public async Task AnErrorAnswerReachesTheCallerWithTheCoresCode()
    {
        using var host = new ScriptedHost("""{"t":"ready","protocol_min":1,"protocol_max":1}""");
        var client = new DaemonClient(host);
        await client.StartAsync();
        // The scripted core answers every request with not_found, so any method shows how an error
        // answer reaches the caller.
        var e = await Assert.ThrowsAsync<BeamException>(() => client.CallAsync("rename_device", new { device_id = "x", name = "y" }));
        Assert.Equal("not_found", e.Code);
        // The message is the core's own text, here built from the method name.
        Assert.Equal("no device rename_device", e.Message);
        await client.DisposeAsync();
    }

    /// <summary>
    /// A core in the test: each start says the next given line (the last one again once they run out),
    /// then fails every request with not_found.
    /// </summary>
    private sealed class ScriptedHost(params string[] lines) : IDaemonHost
    {
        /// <summary>
        /// Every process handed out, in start order; its count also picks the next scripted line.
        /// </summary>
        public List<Process> Started { get; } = [];

        public IDaemonProcess Start(Action<string> stderrLine)
        {
            // The index stops at the last line: with lines a and b, starts one, two and three get
            // a, b and b.
            var process = new Process(lines[Math.Min(Started.Count, lines.Length - 1)]);
            Started.Add(process);
            return process;
        }

        public void Dispose() { }

        public sealed class Process : IDaemonProcess
        {
            /// <summary>
            /// The core reads requests from this pipe and writes answers to _answers, while the
            /// client ends of both are exposed as Input and Output.
            /// </summary>
            private readonly AnonymousPipeServerStream _requests = new(PipeDirection.In);
            private readonly AnonymousPipeServerStream _answers = new(PipeDirection.Out);
            /// <summary>
            /// Continuations run asynchronously, so a test awaiting Exited does not resume inline
            /// on the serving task.
            /// </summary>
            private readonly TaskCompletionSource<int> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public Process(string ready)
            {
                // Input is the client's writing end of the request pipe and Output its reading end
                // of the answer pipe.
                Input = new AnonymousPipeClientStream(PipeDirection.Out, _requests.ClientSafePipeHandle);
                Output = new AnonymousPipeClientStream(PipeDirection.In, _answers.ClientSafePipeHandle);
                // Serving starts at once on the thread pool, so the ready line is already written
                // when the client reads.
                _ = Task.Run(() => Serve(ready));
            }

            private async Task Serve(string ready)
            {
                // UTF-8 without a byte order mark, with AutoFlush, so each line reaches the client
                // as soon as it is written.
                var writer = new StreamWriter(_answers, new UTF8Encoding(false)) { AutoFlush = true };
                await writer.WriteLineAsync(ready);
                using var reader = new StreamReader(_requests);
                // The loop ends when the request pipe closes, as it does when Kill disposes Input;
                // exit code 0 is recorded then only if Kill or Crash has not set a code first.
                while (await reader.ReadLineAsync() is { } line)
                {
                    using var req = JsonDocument.Parse(line);
                    var id = req.RootElement.GetProperty("id").GetInt64();
                    var method = req.RootElement.GetProperty("method").GetString();
                    // The answer echoes the request id so the client can match it to its call.
                    await writer.WriteLineAsync(JsonSerializer.Serialize(new
                        { t = "res", id, ok = false, error = new { code = "not_found", message = "no device " + method } }));
                }
                _exited.TrySetResult(0);
            }

            public int? ProcessId => null;
            public Stream Input { get; }
            public Stream Output { get; }
            public Task<int> Exited => _exited.Task;
            /// <summary>
            /// Closing the request pipe ends Serve's loop; TrySetResult keeps whichever exit code
            /// was recorded first.
            /// </summary>
            public void Kill() { Input.Dispose(); _exited.TrySetResult(-1); }
            /// <summary>Stops unasked, as a crash does: its output ends and it exits with 1.</summary>
            public void Crash() { _answers.Dispose(); _exited.TrySetResult(1); }
            /// <summary>
            /// The grace period is ignored and the process ends at once.
            /// </summary>
            public Task StopAsync(TimeSpan grace) { Kill(); return Task.CompletedTask; }
            /// <summary>
            /// Disposes both the client ends and the server ends of the two pipes.
            /// </summary>
            public void Dispose() { Input.Dispose(); Output.Dispose(); _requests.Dispose(); _answers.Dispose(); }
        }
    }
}
