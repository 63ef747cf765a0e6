using Tmds.DBus.Protocol;

namespace BrivaTia.Platform;

/// <summary>
/// At most one running instance of the application, found on the session bus the application
/// already speaks. A second invocation hands what it was told to the first and leaves.
/// </summary>
public sealed class SingleInstance : IPathMethodHandler
{
    const string ObjectPath = "/com/belsarel/BrivaTia";
    const string Interface = "com.belsarel.BrivaTia";

    Action<string>? _command;

    public string Path => ObjectPath;

    public bool HandlesChildPaths => false;

    /// <summary>
    /// Takes this process's place on the bus, or reports that another instance already holds it, in
    /// which case nothing was registered and this process is the second, short-lived invocation.
    /// </summary>
    public static async Task<SingleInstance?> TryClaimAsync(Action<string> onCommand)
    {
        var connection = Bus.Session;
        var instance = new SingleInstance { _command = onCommand };
        // The handler is in place before the name is requested, so a command sent the moment the
        // name is owned finds it.
        connection.AddMethodHandler(instance);
        if (await connection.TryRequestNameAsync(Interface, RequestNameOptions.None))
        {
            return instance;
        }
        // Queueing was not asked for, so the name is simply not ours when it is already owned, and
        // the handler added above must not outlive a process that is not the one serving it.
        connection.RemoveMethodHandler(ObjectPath);
        return null;
    }

    public static Task<bool> IsRunningAsync() => Bus.HasOwnerAsync(Interface);

    public static Task SendAsync(string command) => Bus.CallAsync(
        Interface, ObjectPath, Interface, "Command", "s",
        (ref MessageWriter w) => w.WriteString(command));

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        var message = context.Request;
        // Anything other than Command with a single string argument gets the unknown-method error.
        if (message.InterfaceAsString != Interface
            || message.MemberAsString != "Command"
            || message.SignatureAsString != "s")
        {
            context.ReplyUnknownMethodError();
            return ValueTask.CompletedTask;
        }
        var command = message.GetBodyReader().ReadString();
        // With no Avalonia application yet, the command is dropped, but the call is still
        // answered.
        if (Avalonia.Application.Current is not null)
        {
            // The command is handled on the UI thread later; the reply, which the second invocation
            // waits on, does not wait for it.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _command?.Invoke(command));
        }
        // An empty reply body, disposed even when sending it throws.
        var reply = context.CreateReplyWriter(null);
        try
        {
            context.Reply(reply.CreateMessage());
        }
        finally
        {
            reply.Dispose();
        }
        return ValueTask.CompletedTask;
    }
}
