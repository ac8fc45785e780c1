/*
 * Runs the named-pipe side of the link. Start creates one server instance and an accept loop that
 * hands each connection to its own ServeAsync task, then makes the next instance at once.
 * ServeAsync reads one request within 30 seconds, checks the protocol, and then either answers
 * info from the document watch or passes a push to PushAsync. PushAsync validates the payload and
 * queues a job, then sends progress steps over the same connection while it waits for the job to
 * finish on Revit's main thread. Dispose cancels the shared token, which ends the loop and any
 * read still waiting.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MivoTix.Revit.Link;

namespace MivoTix.Revit.Addin;

/// <summary>
/// Serves the link on a pipe only the current Windows user can open.
///
/// Several instances wait at once, and each connection is served on its own, so
/// an "info" request never has to queue behind a push. Each request and reply is
/// one line written by LinkCodec.
/// </summary>
internal sealed class LinkServer : IDisposable
{
    private readonly DocumentWatch _watch;
    private readonly PushQueue _queue;
    private readonly AddinLog _log;
    /// <summary>
    /// Shared by the accept loop and every connection's read timeout, so one Cancel stops both.
    /// </summary>
    private readonly CancellationTokenSource _stop;
    private Task? _loop;

    /// <summary>How many pipe instances may be open at once.</summary>
    private const int Instances = 4;

    public string PipeName { get; }

    /// <summary>When the last push was answered, and with which result; for the status command.</summary>
    public DateTime? LastPushAt { get; private set; }
    public string? LastPushText { get; private set; }

    public LinkServer(int processId, DocumentWatch watch, PushQueue queue, AddinLog log)
    {
        PipeName = RevitLink.PipeName(processId);
        _watch = watch;
        _queue = queue;
        _log = log;
        _stop = new CancellationTokenSource();
    }

    public void Start()
    {
        // One instance is waiting now, so a connector that connects the moment
        // this returns never sees Revit as closed. The loop creates the next one
        // after every connection.
        var first = CreatePipe();
        // The loop runs on the thread pool, so Start returns to OnStartup at once; _loop is kept
        // only so Dispose can wait for it.
        _loop = Task.Run(() => AcceptLoopAsync(first));
        _log.Info($"Listening on {PipeName}");
    }

    /// <summary>
    /// CurrentUserOnly limits the pipe to this Windows user. With at most four instances, making a
    /// fifth while four are open throws an IOException, which CreatePipeOrNull turns into a retry.
    /// </summary>
    private NamedPipeServerStream CreatePipe() => new(
        PipeName,
        PipeDirection.InOut,
        Instances,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private async Task AcceptLoopAsync(NamedPipeServerStream? first)
    {
        var ct = _stop.Token;

        while (!ct.IsCancellationRequested)
        {
            // The pre-made first instance is used only on the first pass; every later pass creates
            // a fresh one.
            NamedPipeServerStream? pipe = first ?? CreatePipeOrNull();
            first = null;

            // No instance could be made, for example because all four are still serving
            // connections; wait a second and try again instead of spinning.
            if (pipe is null)
            {
                try { await Task.Delay(1000, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            try
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
            {
                // No ServeAsync owns this unconnected instance, so it is disposed here before the
                // loop ends.
                pipe.Dispose();
                break;
            }
            catch (IOException e)
            {
                // A failed connection skips only this instance; the loop goes on with a new one.
                _log.Warn($"Pipe connection failed: {e.Message}");
                pipe.Dispose();
                continue;
            }

            // Keep accepting while this one is served, or a push would block the
            // next "info" the connector sends a moment later.
            _ = Task.Run(() => ServeAsync(pipe));
        }
    }

    private NamedPipeServerStream? CreatePipeOrNull()
    {
        try { return CreatePipe(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"Pipe instance could not be created: {e.Message}");
            return null;
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        using (pipe)
        using (var reader = LinkCodec.Reader(pipe))
        {
            var writer = LinkCodec.Writer(pipe);
            object gate = new();
            // Send is also handed to the push job for progress steps, so it can be called from
            // another thread; the lock keeps each reply a whole line.
            void Send(LinkReply reply)
            {
                try
                {
                    lock (gate) writer.WriteLine(LinkCodec.Serialize(reply));
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException)
                {
                    // The caller hung up; the push it asked for may still land.
                }
            }

            try
            {
                LinkRequest? request;
                // The read gets 30 seconds or lasts until Dispose. Either one disposes the pipe
                // through the registration, so the read fails into the catch below. Both scopes
                // end after the read, so a long push is not timed out.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
                using (var cancelled = timeout.Token.Register(pipe.Dispose))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    request = await LinkCodec.ReadAsync<LinkRequest>(reader, timeout.Token).ConfigureAwait(false);
                }

                // Nothing to answer when no request was read.
                if (request is null) return;

                if (request.Protocol != RevitLink.Protocol)
                {
                    Send(LinkReply.Fail(LinkErrors.UnsupportedVersion,
                        $"This MivoTix add-in speaks link protocol {RevitLink.Protocol}; update the add-in or the connector."));
                    return;
                }

                switch (request.Method)
                {
                    case LinkMethods.Info:
                        // The state comes from the last snapshot, with Busy in place of Ready
                        // while the queue reports busy.
                        Send(new LinkReply { Kind = LinkReplyKinds.Info, Info = _watch.Info(_queue.Busy) });
                        break;

                    case LinkMethods.Push:
                        // Progress steps go out through Send while the push runs, and the final
                        // result or failure is sent last.
                        Send(await PushAsync(request.Push, Send).ConfigureAwait(false));
                        break;

                    default:
                        Send(LinkReply.Fail(LinkErrors.PayloadInvalid, $"Unknown request '{request.Method}'."));
                        break;
                }
            }
            catch (LinkException e)
            {
                Send(LinkReply.Fail(e.Code, e.Message));
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
            {
                _log.Info($"Connection closed: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Queues the push, waits for its turn on Revit's main thread, and waits for
    /// the commit.
    /// </summary>
    private async Task<LinkReply> PushAsync(LinkPush? push, Action<LinkReply> send)
    {
        // Validation comes before queuing, so a bad payload never reaches Revit's main thread.
        if (Check(push) is { } problem)
        {
            return LinkReply.Fail(LinkErrors.PayloadInvalid, problem);
        }

        var job = new PushJob(push!, send);
        // A refusal means another job holds the queue, and the caller gets TargetBusy at once
        // instead of waiting.
        if (!_queue.TryQueue(job))
        {
            return LinkReply.Fail(LinkErrors.TargetBusy,
                "Another push into this Revit is still running.");
        }

        _log.Info($"Push {push!.PushId}: {push.Members.Count} members, mode {push.Mode}");
        // The first progress step, e.g. "prepare" at 0 of 120 for a 120-member push.
        send(LinkReply.Step("prepare", 0, push.Members.Count));

        // WaitForStart blocks, so it runs on a pool thread; false means the job never started,
        // which is reported as TargetBusy.
        if (!await Task.Run(() => _queue.WaitForStart(job)).ConfigureAwait(false))
        {
            return LinkReply.Fail(LinkErrors.TargetBusy,
                "Revit is busy: a dialog, an edit mode or another command is open. Finish it in Revit, then push again.");
        }

        try
        {
            // Done is completed by the job. A LinkException keeps its own code, and any other
            // exception becomes Internal.
            var result = await job.Done.Task.ConfigureAwait(false);
            // Set only when a result arrives, even one with problems; failed or refused pushes
            // leave both unchanged.
            LastPushAt = DateTime.Now;
            LastPushText = $"{result.Members} members into {result.Document}" + (result.Ok ? "" : " (with problems)");
            _log.Info($"Push {push.PushId} done: ok={result.Ok}, {result.Members} members, {result.Warnings.Count} warnings, {result.Errors.Count} errors");
            return new LinkReply { Kind = LinkReplyKinds.Result, Result = result };
        }
        catch (LinkException e)
        {
            return LinkReply.Fail(e.Code, e.Message);
        }
        catch (Exception e)
        {
            return LinkReply.Fail(LinkErrors.Internal, $"Revit refused the push: {e.Message}");
        }
    }

    /// <summary>The requests a connector must never be able to make Revit do.</summary>
    internal static string? Check(LinkPush? push)
    {
        if (push is null) return "The push has no content.";
        if (push.Mode is not ("append" or "replace"))
            return $"Unknown push mode '{push.Mode}'.";
        if (push.Members.Count == 0) return "The push has no members.";
        if (push.Members.Count > MaxMembers)
            return $"The push has more than {MaxMembers} members.";

        // Section names go into a set so each member's section is a single lookup; duplicate names
        // collapse into one.
        var sections = new System.Collections.Generic.HashSet<string>();
        foreach (var s in push.Sections) sections.Add(s.Name);

        foreach (var m in push.Members)
        {
            // Each vector must be exactly three numbers; a null or two-element array fails here,
            // before the range check reads it.
            if (m.Start is not { Length: 3 } || m.End is not { Length: 3 } || m.DepthDir is not { Length: 3 })
            {
                return $"Member {m.Mark} has no valid end points.";
            }

            foreach (var v in m.Start.Concat(m.End).Concat(m.DepthDir))
            {
                // Every coordinate must be finite and within plus or minus ten million, so 1e8
                // fails while -9999999.5 passes.
                if (double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) > 10_000_000)
                {
                    return $"Member {m.Mark} has coordinates out of range.";
                }
            }

            if (!sections.Contains(m.Section))
            {
                return $"Member {m.Mark} uses section {m.Section}, which is not in the push.";
            }
        }

        return null;
    }

    /// <summary>
    /// With this limit, 20,000 members pass Check and 20,001 are refused.
    /// </summary>
    public const int MaxMembers = 20000;

    public void Dispose()
    {
        // Cancelling ends the accept loop and any read still waiting; a push already queued does
        // not use this token and is not stopped.
        _stop.Cancel();
        // Waits at most one second for the loop, and ignores any exception from the loop task.
        try { _loop?.Wait(1000); } catch (AggregateException) { }
        _stop.Dispose();
    }
}
