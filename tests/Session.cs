using System.IO.Pipes;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MivoTix.Revit.Addin;
using MivoTix.Revit.Link;
using Revit;

// One Revit process runs one add-in, one pipe and one queue of external events.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivoTix.Revit.Tests;

/// <summary>A Revit session with the add-in started, joined as the stand-in Revit program joins them.</summary>
internal sealed class Session : IDisposable
{
    private readonly UIControlledApplication _startup;

    public Session()
    {
        _startup = new UIControlledApplication(Ui);
        App.OnStartup(_startup);
    }

    public UIApplication Ui { get; } = new(new Application("2025"));
    public App App { get; } = new();

    /// <summary>The add-in's log goes to a folder of this run's own.</summary>
    [ModuleInitializer]
    internal static void LogToTemp() => Environment.SetEnvironmentVariable(
        "XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "mivotix-tests-" + Guid.NewGuid()));

    public static string Info { get; } = LinkCodec.Serialize(new LinkRequest());

    public static string Request(LinkPush push) => LinkCodec.Serialize(new LinkRequest { Method = "push", Push = push });

    /// <summary>The example's push, as a connector would read it.</summary>
    public static LinkPush Sample(string mode = "append")
    {
        var push = LinkCodec.Deserialize<LinkPush>(File.ReadAllText("truss.json"));
        push.Mode = mode;
        return push;
    }

    public Document Open(string title)
    {
        var doc = Host.NewProject(Ui.Application, title);
        Ui.Activate(doc);
        return doc;
    }

    /// <summary>Sends one line on the pipe and reads every reply until the add-in hangs up.</summary>
    public static Task<List<LinkReply>> Send(string line) => Task.Run(async () =>
    {
        using var pipe = new NamedPipeClientStream(".", RevitLink.PipeName(Environment.ProcessId), PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5000);
        using var reader = LinkCodec.Reader(pipe);
        await LinkCodec.Writer(pipe).WriteLineAsync(line);
        var replies = new List<LinkReply>();
        while (await LinkCodec.ReadAsync<LinkReply>(reader, default) is { } reply) replies.Add(reply);
        return replies;
    });

    /// <summary>Waits for the replies while Revit's idle loop runs raised external events.</summary>
    public List<LinkReply> Pump(Task<List<LinkReply>> replies)
    {
        while (!replies.Wait(20)) Ui.RunRaisedEvents();
        return replies.Result;
    }

    public List<LinkReply> Ask(string line) => Pump(Send(line));

    public LinkResult Push(LinkPush push) => Ask(Request(push)).Last().Result!;

    public void Dispose() => App.OnShutdown(_startup);
}
