using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using MivoTix.Revit.Link;

namespace MivoTix.Revit.Addin;

/// <summary>
/// The window where a job can still be cancelled without a transaction open.
///
/// <see cref="TryStart"/> is the compare-and-swap between the request thread
/// giving up and Revit starting the write. It wins while the job is queued and
/// loses once the write has begun; the losing side waits it out. The alternative,
/// deciding by timestamp, can cancel a job that then writes regardless.
/// </summary>
internal sealed class PushJob
{
    /// <summary>
    /// Moves only away from 0: 0 to 1 in TryStart and 0 to 2 in TryAbandon. Because of this,
    /// exactly one side wins.
    /// </summary>
    private int _state;  // 0 queued, 1 started, 2 abandoned

    public PushJob(LinkPush push, Action<LinkReply> send)
    {
        Push = push;
        Send = send;
        Done = new TaskCompletionSource<LinkResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        Started = new ManualResetEventSlim();
    }

    public LinkPush Push { get; }
    public Action<LinkReply> Send { get; }
    public TaskCompletionSource<LinkResult> Done { get; }
    public ManualResetEventSlim Started { get; }

    public bool TryStart()
    {
        if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
        {
            return false;
        }
        // Wakes the request thread, which waits on this event in WaitForStart.
        Started.Set();
        return true;
    }

    /// <summary>
    /// Fails once the write has started, and the caller must then wait for the result.
    /// </summary>
    public bool TryAbandon() => Interlocked.CompareExchange(ref _state, 2, 0) == 0;
}
