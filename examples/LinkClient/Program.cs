// A connector's side of the link, in short: asks the Revit of one process for its state, or pushes members.
//   LinkClient <pid> info
//   LinkClient <pid> push <file.json>
// Prints each reply line; exits 0 on an info reply or an ok result, else 1.
using System.IO.Pipes;
using MivoTix.Revit.Link;

if (args.Length < 2 || !int.TryParse(args[0], out var pid) || (args[1] == LinkMethods.Push && args.Length < 3))
{
    Console.Error.WriteLine("usage: LinkClient <pid> info | LinkClient <pid> push <file.json>");
    return 2;
}

var request = new LinkRequest { Method = args[1] };
if (args[1] == LinkMethods.Push)
    request.Push = LinkCodec.Deserialize<LinkPush>(File.ReadAllText(args[2]));

using var pipe = new NamedPipeClientStream(".", RevitLink.PipeName(pid), PipeDirection.InOut,
    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
await pipe.ConnectAsync(5000);
using var reader = LinkCodec.Reader(pipe);
await LinkCodec.WriteAsync(LinkCodec.Writer(pipe), request);

while (await reader.ReadLineAsync(CancellationToken.None) is { } line)
{
    Console.WriteLine(line);
    var reply = LinkCodec.Deserialize<LinkReply>(line);
    if (reply.Kind != LinkReplyKinds.Progress)
        return reply.Kind == LinkReplyKinds.Info || reply.Result?.Ok == true ? 0 : 1;
}
return 1;
